/*
 * Holds incoming webhook events in a FIFO queue shared by a producer and a consumer. Adding drops
 * duplicates and releases a semaphore once per stored event. The consumer awaits that semaphore,
 * then dequeues, and can also take a snapshot copy of the queue.
 */
using Microsoft.Extensions.Logging;
using Evsalix.RaynetKonektor.Models.Webhook;

namespace Evsalix.RaynetKonektor.Services;

public class SpravceWebhookFrontyService
{
    private readonly ILogger<SpravceWebhookFrontyService> _logger;
    private readonly object _sync = new();
    private readonly Queue<WebhookEvent> Fronta = [];
    /// <summary>
    /// Starts at zero and is released once per enqueued event, so each wait completes once per
    /// stored event. Dropped duplicates release nothing.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);

    public SpravceWebhookFrontyService(
        ILogger<SpravceWebhookFrontyService> logger)
    {
        _logger = logger;
    }

    public void PridatNakonecFronty(WebhookEvent webhook)
    {
        lock (_sync)
        {
            // Events match on entity name and id when both are deletions or both are not. For
            // example, with an update for id 5 queued, a second update for id 5 is dropped, but a
            // record.deleted for id 5 is queued.
            if (!Fronta.Any(x => x.Data.EntityName == webhook.Data.EntityName && x.Data.EntityId == webhook.Data.EntityId && ((webhook.Type == "record.deleted" && x.Type == "record.deleted") || (webhook.Type != "record.deleted" && x.Type != "record.deleted"))))
            {
                Fronta.Enqueue(webhook);
                ByloPridanoDoFronty();

                _logger.LogDebug("Webhook fronta - přidán {EntityName} {EntityId}, {Typ} (ve frontě: {Pocet})",
                    webhook.Data.EntityName, webhook.Data.EntityId, webhook.Type, Fronta.Count);
            }
            else
            {
                _logger.LogDebug("Webhook fronta - {EntityName} {EntityId}, {Typ} už ve frontě je, nepřidávám",
                    webhook.Data.EntityName, webhook.Data.EntityId, webhook.Type);
            }
        }
    }

    private void ByloPridanoDoFronty()
    {
        _signal.Release();
    }

    public async Task CekejNaPridaniDoFrontyAsync(CancellationToken ct)
    {
        _logger.LogDebug("Čeká se na přidání webhook eventu do fronty");

        await _signal.WaitAsync(ct);
    }

    public WebhookEvent? VyzvedniZFronty()
    {
        lock (_sync)
        {
            if (Fronta.Count == 0)
            {
                // Returns null when the queue is empty.
                return null;
            }

            return Fronta.Dequeue();
        }
    }

    public List<WebhookEvent> FrontaProCteni()
    {
        lock (_sync)
        {
            // Returns a copy, so callers can read it without holding the lock or changing the
            // queue.
            return [.. Fronta];
        }
    }
}
