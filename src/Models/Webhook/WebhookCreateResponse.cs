using System.Text.Json.Serialization;

namespace Evsalix.RaynetKonektor.Models.Webhook
{
    /// <summary>
    /// Odpověď Raynetu při registraci webhooku (akce "createWebhook")
    /// </summary>
    public sealed class WebhookCreateResponse
    {
        /// <summary>
        /// Null when the response has no data, so check it before reading Uuid.
        /// </summary>
        [JsonPropertyName("data")]
        public WebhookCreateResponseData? Data { get; set; }
        /// <summary>
        /// A string such as "true", not a JSON boolean.
        /// </summary>
        [JsonPropertyName("success")]
        public string Success { get; set; } = string.Empty;
    }

    /// <summary>
    /// Data odpovědi Raynetu při registraci webhooku
    /// </summary>
    public sealed class WebhookCreateResponseData
    {
        [JsonPropertyName("uuid")]
        public string? Uuid { get; set; }
    }

    /// <summary>
    /// Odpověď Raynetu při odstranění webhooku
    /// </summary>
    public sealed class WebhookDeleteResponse
    {
        [JsonPropertyName("success")]
        public string Success { get; set; } = string.Empty;
    }

    /// <summary>
    /// Payload webhooku, který přichází na endpoint konektoru v <see cref="WebhookEvent"/>
    /// </summary>
    public sealed class WebhookEventData
    {
        /// <summary>
        /// Konkrétní entita, která byla změněna (počítá se se jménem, nikoliv id + interní mapování)
        /// </summary>
        [JsonPropertyName("entityName")]
        public string EntityName { get; set; } = string.Empty;
        /// <summary>
        /// Konkrétní ID entitu, které proběhla změna
        /// </summary>
        [JsonPropertyName("entityId")]
        public int EntityId { get; set; }
        /// <summary>
        /// Pro tuto podporu není nám nezajímavé ale je ohledně podpory webhooku
        /// </summary>
        [JsonPropertyName("extIds")]
        public List<string> ExtIds { get; set; } = new();
    }

    /// <summary>
    /// Odpověď Raynetu na dotaz "getWebhooks".
    /// </summary>
    public sealed class WebhookResponse
    {
        /// <summary>
        /// Nullable, unlike the other responses, so a missing flag reads as null rather than an
        /// empty string.
        /// </summary>
        [JsonPropertyName("success")]
        public string? Success { get; set; }
        [JsonPropertyName("data")]
        public RaynetWebhookData? Data { get; set; }
    }

    /// <summary>
    /// Data samotného webhoku v odpovědi Raynetu na getWebhooks.
    /// </summary>
    public sealed class RaynetWebhookData
    {
        /// <summary>
        /// Kontaktní emaily technické podpory
        /// </summary>
        [JsonPropertyName("technicalContacts")]
        public List<string> TechnicalContacts { get; set; } = new();

        [JsonPropertyName("webhooks")]
        public List<RaynetWebhook> Webhooks { get; set; } = new();
    }

    /// <summary>
    /// Informace o jednom webhoku v Raynetu.
    /// </summary>
    public sealed class RaynetWebhook
    {
        /// <summary>
        /// All fields are nullable; Raynet may omit any of them.
        /// </summary>
        [JsonPropertyName("webhookId")]
        public string? WebhookId { get; set; }

        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("secretToken")]
        public string? SecretToken { get; set; }

        /// <summary>
        /// Typy událostí, na které webhook reaguje.
        /// </summary>
        [JsonPropertyName("eventsFilter")]
        public List<string> EventsFilter { get; set; } = new();

        /// <summary>
        /// Entity, na které se webhook vztahuje.
        /// </summary>
        [JsonPropertyName("entityFilter")]
        public List<string> EntityFilter { get; set; } = new();
    }

    /// <summary>
    /// Požadavek na registraci webhooku v Raynetu
    /// </summary>
    public sealed class WebhookCreateRequest
    {
        /// <summary>
        /// No JsonPropertyName on this request, so the JSON names depend on the serializer's naming
        /// policy.
        /// </summary>
        public string Url { get; set; } = string.Empty;
        public string SecretToken { get; set; } = string.Empty;
        public List<string> Events { get; set; } = new();
        public List<string> EntityFilter { get; set; } = new();
    }

    /// <summary>
    /// Událost webhooku, kterou Raynet posílá na endpoint konektoru
    /// </summary>
    public sealed class WebhookEvent
    {
        /// <summary>
        /// Typ události (record.created, record.updated, record.deleted)
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;
        /// <summary>
        /// If the JSON omits data, the empty object stays, giving an empty EntityName and EntityId
        /// 0. An explicit null in the JSON still replaces it with null.
        /// </summary>
        [JsonPropertyName("data")]
        public WebhookEventData Data { get; set; } = new();
        /// <summary>
        /// Same rule as Data: a missing source leaves an empty object whose Name and Description
        /// are null.
        /// </summary>
        [JsonPropertyName("source")]
        public WebhookEventSource Source { get; set; } = new();
    }

    /// <summary>
    /// Zdroj změny, která událost webhooku vyvolala
    /// </summary>
    public sealed class WebhookEventSource
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }
        [JsonPropertyName("description")]
        public string? Description { get; set; }
    }
}
