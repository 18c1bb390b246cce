using Evsalix.RaynetKonektor.Models.Fronta;
using Evsalix.RaynetKonektor.Models.Webhook;

namespace Evsalix.RaynetKonektor.Services.Entity;

public class KontaktniOsobaService
{
    public Task OdesliDoRaynetu(bool jeServis, string oznaceni, CancellationToken ct) => throw new NotImplementedException();
    public Task StahniZRaynetu(bool jeServis, string oznaceni, ParametryFronty parametry, CancellationToken ct) => throw new NotImplementedException();
    public Task StahniZRaynetu(bool jeServis, string oznaceni, bool pouzeNesparovane, CancellationToken ct) => throw new NotImplementedException();
    public Task ZpracujWebhook(WebhookEvent webhookEvent, CancellationToken ct) => throw new NotImplementedException();
}
