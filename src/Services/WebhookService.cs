/*
 * Manages webhook registrations on the Raynet API and passes incoming webhook events to a queue.
 * Reading, creating and deleting registrations each send a request through the shared HTTP caller,
 * turn a non-success status into an InvalidOperationException that carries the response body, and
 * deserialize the JSON reply. Creating a registration first reads the plugin configuration from
 * SQL to pick the entity types it covers. It stops before any HTTP call if the configured URL is
 * empty or no entity qualifies. Received events are not processed here; they are appended to the
 * queue held by the queue manager.
 */
using System.Net.Http.Json;
using Evsalix.RaynetKonektor.Models.Webhook;
using Microsoft.Extensions.Options;
using Evsalix.RaynetKonektor.Services.HttpVolani;
using Evsalix.RaynetKonektor.Services.Sql;
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Models;
using System.Text.Json;

namespace Evsalix.RaynetKonektor.Services;

public class WebhookService
{
    private readonly ILogger<WebhookService> _logger;
    private readonly HttpVolaniBaseService _httpVolani;
    private readonly SqlWebhookService _sql;
    private readonly WebApiSettings _webApiSettings;
    private readonly SpravceWebhookFrontyService _spravceWebhookFronty;

    public WebhookService(
        ILogger<WebhookService> logger,
        HttpVolaniBaseService httpVolani,
        SqlWebhookService sql,
        IOptions<WebApiSettings> options,
        SpravceWebhookFrontyService spravceWebhookFronty)
    {
        _logger = logger;
        _httpVolani = httpVolani;
        _sql = sql;
        // Settings are read once here, so Zaloz uses the webhook URL and secret token as they were
        // when this service was built.
        _webApiSettings = options.Value;
        _spravceWebhookFronty = spravceWebhookFronty;
    }

    public async Task<WebhookResponse> ZiskejVse(CancellationToken ct)
    {
        string specUrl = "webhook/";

        // A GET sends no body, hence the null content.
        using var response = await _httpVolani.ProvolejRaynet(HttpMethod.Get, specUrl, null, ct);

        if (!response.IsSuccessStatusCode)
        {
            // The body is read before throwing so the exception message shows Raynet's own
            // explanation beside the status code.
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"{(int)response.StatusCode} {response.ReasonPhrase}. Body: {body}");
        }

        var responseJson = await response.Content.ReadAsStringAsync(ct);
        // Deserialize returns null for a JSON literal null, which is turned into an exception
        // holding the raw text instead of returning null.
        return JsonSerializer.Deserialize<WebhookResponse>(responseJson)
                        ?? throw new Exception("Nedeserializovatelná odpověď: " + responseJson);
    }

    public async Task Zaloz(CancellationToken ct)
    {
        _logger.LogDebug("Zakládání webhooku");

        string specUrl = "webhook/";

        // Only an exact empty string stops creation here; any other value, whitespace included, is
        // sent as the webhook URL.
        if (_webApiSettings.Webhook.Url == string.Empty)
        {
            throw new Exception("URL webhooku není nastavena.");
        }

        var webhookCreateRequest = new WebhookCreateRequest
        {
            Url = _webApiSettings.Webhook.Url,
            SecretToken = _webApiSettings.Webhook.SecretToken
        };

        // The webhook subscribes to creation, update and deletion, while EntityFilter limits which
        // record types fire it.
        webhookCreateRequest.Events = ["record.created", "record.updated", "record.deleted"];
        webhookCreateRequest.EntityFilter = await NactiEntityProWebhook(ct);

        // For example, if none of the three configuration sections is set to Obousmerna or
        // Raynet_Helios, the list is empty and no PUT is sent.
        if (webhookCreateRequest.EntityFilter.Count == 0)
        {
            throw new Exception("Pro webhook není vybrána žádná entita.");
        }

        using var response = await _httpVolani.ProvolejRaynet(HttpMethod.Put, specUrl, JsonContent.Create(webhookCreateRequest), ct);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"{(int)response.StatusCode} {response.ReasonPhrase}. Body: {body}");
        }

        var responseJson = await response.Content.ReadAsStringAsync(ct);
        var createResponse = JsonSerializer.Deserialize<WebhookCreateResponse>(responseJson)
                        ?? throw new Exception("Nedeserializovatelná odpověď: " + responseJson);

        // A 2xx status alone is not accepted; the reply's Success field must be exactly the string
        // "true".
        if (createResponse.Success != "true")
        {
            throw new InvalidOperationException("Raynet API vrátilo neúspěšnou odpověď (success != \"true\"). Odpověď: " + responseJson);
        }
    }

    public async Task Smaz(string uuid, CancellationToken ct)
    {
        _logger.LogDebug("Mazání webhooku");

        // The uuid is joined into the path as given, with no escaping, and the trailing slash is
        // kept.
        string specUrl = "webhook/" + uuid + "/";

        using var response = await _httpVolani.ProvolejRaynet(HttpMethod.Delete, specUrl, null, ct);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"{(int)response.StatusCode} {response.ReasonPhrase}. Body: {body}");
        }

        var responseJson = await response.Content.ReadAsStringAsync(ct);
        var deleteResponse = JsonSerializer.Deserialize<WebhookDeleteResponse>(responseJson)
                        ?? throw new Exception("Nedeserializovatelná odpověď: " + responseJson);

        if (deleteResponse.Success != "true")
        {
            throw new InvalidOperationException("API webhooku vrátilo neúspěšnou odpověď (success != \"true\"). Odpověď: " + responseJson);
        }
    }

    public void ZpracujWebhook(WebhookEvent webhookEvent)
    {
        // The event is only enqueued, so this returns without any Raynet or SQL work.
        _spravceWebhookFronty.PridatNakonecFronty(webhookEvent);
    }

    /// <summary>
    /// Adds a Raynet entity name for each section whose sync type is Obousmerna or Raynet_Helios,
    /// always in the order Company, Person, SalesOrder. Example: organizations Obousmerna, contacts
    /// another type, orders Raynet_Helios gives ["Company", "SalesOrder"].
    /// </summary>
    private async Task<List<string>> NactiEntityProWebhook(CancellationToken ct)
    {
        var konfigurace = await _sql.NactiKonfiguraciPluginu(ct);
        var entityList = new List<string>();

        if (konfigurace.Organizace.TypSynchronizace == TypSynchronizace.Obousmerna ||
            konfigurace.Organizace.TypSynchronizace == TypSynchronizace.Raynet_Helios)
        {
            entityList.Add("Company");
        }

        if (konfigurace.KontaktniOsoby.TypSynchronizace == TypSynchronizace.Obousmerna ||
            konfigurace.KontaktniOsoby.TypSynchronizace == TypSynchronizace.Raynet_Helios)
        {
            entityList.Add("Person");
        }

        if (konfigurace.Objednavky.TypSynchronizace == TypSynchronizace.Obousmerna ||
            konfigurace.Objednavky.TypSynchronizace == TypSynchronizace.Raynet_Helios)
        {
            entityList.Add("SalesOrder");
        }

        return entityList;
    }
}
