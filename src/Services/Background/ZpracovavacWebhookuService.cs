/*
 * Runs in the background as a hosted service, taking webhook events from the shared queue service
 * and handing each one to the entity service for its entity name. Each event is processed in a new
 * dependency-injection scope. Errors are logged rather than rethrown, so one bad event does not
 * end the loop. Cancellation during shutdown is logged as information, not as an error.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using Evsalix.RaynetKonektor.Models.Webhook;
using Evsalix.RaynetKonektor.Services.Entity;

namespace Evsalix.RaynetKonektor.Services.Background
{
    public class ZpracovavacWebhookuService : BackgroundService
    {
        private readonly ILogger<ZpracovavacWebhookuService> _logger;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly SpravceWebhookFrontyService _spravceWebhookFronty;

        public ZpracovavacWebhookuService(ILogger<ZpracovavacWebhookuService> logger, IServiceScopeFactory scopeFactory, SpravceWebhookFrontyService spravceWebhookFronty)
        {
            _logger = logger;
            _scopeFactory = scopeFactory;
            _spravceWebhookFronty = spravceWebhookFronty;
        }

        /// <summary>
        /// Loops until the token is cancelled: it waits for the queue to signal that something was
        /// added, takes one event and processes it.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken ct = default)
        {
            // Waits two seconds before the first read; cancelling during this wait ends
            // ExecuteAsync with an OperationCanceledException.
            await Task.Delay(TimeSpan.FromSeconds(2), ct);

            while (!ct.IsCancellationRequested)
            {
                await _spravceWebhookFronty.CekejNaPridaniDoFrontyAsync(ct);

                // The queue may still return null after the signal; in that case nothing is
                // processed and the loop waits again.
                WebhookEvent? webhookEvent = _spravceWebhookFronty.VyzvedniZFronty();
                if (webhookEvent != null)
                {
                    await ZpracujWebhook(webhookEvent, ct);
                }
            }
        }

        /// <summary>
        /// Public, so an event can also be processed directly outside the queue loop, with the same
        /// error handling.
        /// </summary>
        public async Task ZpracujWebhook(WebhookEvent webhookEvent, CancellationToken ct)
        {
            _logger.LogInformation("Správce webhook fronty - Zpracování webhooku {EntityName} {EntityId}, {Typ}", webhookEvent.Data.EntityName, webhookEvent.Data.EntityId, webhookEvent.Type);

            try
            {
                // A new scope per event means the scoped entity services are created fresh for
                // each webhook and disposed when it finishes.
                await using AsyncServiceScope scope = _scopeFactory.CreateAsyncScope();

                // Matching is exact and case-sensitive, so "company" would fall through to the
                // warning branch.
                switch (webhookEvent.Data.EntityName)
                {
                    case "Company":
                        OrganizaceService organizaceService = scope.ServiceProvider.GetRequiredService<OrganizaceService>();
                        await organizaceService.ZpracujWebhook(webhookEvent, ct);
                        break;
                    case "Person":
                        KontaktniOsobaService osobyService = scope.ServiceProvider.GetRequiredService<KontaktniOsobaService>();
                        await osobyService.ZpracujWebhook(webhookEvent, ct);
                        break;
                    case "SalesOrder":
                        ObjednavkaService objednavkaService = scope.ServiceProvider.GetRequiredService<ObjednavkaService>();
                        await objednavkaService.ZpracujWebhook(webhookEvent, ct);
                        break;
                    default:
                        _logger.LogWarning("Správce webhook fronty - webhook entity {EntityName} nepodporujeme", webhookEvent.Data.EntityName);
                        break;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                _logger.LogInformation("Správce webhook fronty - Zpracování webhooku bylo zrušeno kvůli ukončování aplikace.");
            }
            catch (Exception ex)
            {
                // Allowing all Unicode ranges keeps non-ASCII characters, such as Czech
                // diacritics, readable in the logged JSON instead of escaping them.
                var options = new JsonSerializerOptions
                {
                    Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
                };
                // Logs the whole event as JSON together with the exception and does not rethrow,
                // so the background loop carries on with the next event.
                _logger.LogError(ex, "Správce webhook fronty - Neočekávaná chyba při zpracování webhooku. Data: {Data}", JsonSerializer.Serialize(webhookEvent, options));
            }
        }
    }
}
