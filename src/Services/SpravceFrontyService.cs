/*
 * Queues synchronization jobs, each an entity plus a direction, and runs them one at a time in the
 * background. Both add methods put a record into a shared list under one lock and start a single
 * processing loop if none is running. The loop repeatedly takes the lowest-priority record from
 * the list and, outside the lock, resolves the matching entity service in a fresh DI scope and
 * awaits it. The loop ends and clears the running flag once the list is empty, so the next add
 * starts a new loop.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Fronta;
using Evsalix.RaynetKonektor.Services.Entity;

namespace Evsalix.RaynetKonektor.Services;

public class SpravceFrontyService
{
    private readonly ILogger<SpravceFrontyService> _logger;
    private readonly IHostApplicationLifetime _lifetime;

    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// True while a processing loop is active. It is read and written only under _lock, so at most
    /// one loop runs and no added record is left waiting without one.
    /// </summary>
    private bool _zpracovaniBezi;

    private readonly object _lock = new object();
    /// <summary>
    /// Pending records. There is at most one per pair of entity and direction, because both add
    /// methods check for or remove an existing one first.
    /// </summary>
    readonly List<ZaznamFronty> _fronta = [];

    public SpravceFrontyService(ILogger<SpravceFrontyService> logger, IHostApplicationLifetime lifetime, IServiceScopeFactory scopeFactory)
    {
        _logger = logger;
        _lifetime = lifetime;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Přidat entitu do fronty ke zpracování
    /// </summary>
    public void PridejDoFronty(Entita entita, SmerSynchronizace smerSynchronizace, string oznaceni)
    {
        _logger.LogDebug("Správce fronty {Oznaceni} - " + "Přidání do fronty klasik {Entita}, {SmerSynchronizace}", oznaceni, entita, smerSynchronizace);

        lock (_lock)
        {
            // If a record for the same entity and direction is already waiting, this call is
            // dropped and the waiting record keeps its own label and flags. For example, two calls
            // for Organizace in Helios_Raynet made before processing give a single run.
            if (!_fronta.Any(x => x.Entita == entita && x.SmerSynchronizace == smerSynchronizace))
            {
                _fronta.Add(new ZaznamFronty(entita, smerSynchronizace, oznaceni, false));

                if (!_zpracovaniBezi)
                {
                    // The flag is set before the loop is started, so a concurrent caller entering
                    // the lock afterwards sees it and does not start a second loop.
                    _zpracovaniBezi = true;
                    // The task is discarded; per-record errors are caught and logged inside the
                    // loop, and ApplicationStopping ends the loop on shutdown.
                    _ = ZpracujFrontuAsync(_lifetime.ApplicationStopping); // spustíme na pozadí
                }
            }
        }
    }

    /// <summary>
    /// Přidat entitu do fronty ke zpracování
    /// </summary>
    public void PridejDoFrontyServis(Entita entita, SmerSynchronizace smerSynchronizace, string oznaceni, ParametryFronty? parametry = null)
    {
        _logger.LogDebug("Správce fronty {Oznaceni} - " + "Přidání do fronty servis {Entita}, {SmerSynchronizace}", oznaceni, entita, smerSynchronizace);

        lock (_lock)
        {
            // Unlike PridejDoFronty, a waiting record for the pair is replaced, so the latest
            // label, service flag and parameters win. The new record is appended, so it goes
            // behind records of equal priority.
            _fronta.RemoveAll(x => x.Entita == entita && x.SmerSynchronizace == smerSynchronizace);

            _fronta.Add(new ZaznamFronty(entita, smerSynchronizace, oznaceni, true, parametry));

            if (!_zpracovaniBezi)
            {
                _zpracovaniBezi = true;
                _ = ZpracujFrontuAsync(_lifetime.ApplicationStopping); // spustíme na pozadí
            }
        }
    }

    /// <summary>
    /// Background procesor fronty
    /// </summary>
    private async Task ZpracujFrontuAsync(CancellationToken ct)
    {
        _logger.LogDebug("Správce fronty - Začínám zpracovávat frontu");

        // Cancellation is checked only between records; a record already running gets the token
        // itself.
        while (!ct.IsCancellationRequested)
        {
            ZaznamFronty zaznamFronty;

            lock (_lock)
            {
                if (_fronta.Count == 0)
                {
                    // Clearing the flag and leaving happen inside the same lock that adders use,
                    // so a record added at this moment either is picked up by this loop or starts
                    // a new one.
                    _zpracovaniBezi = false;
                    break;
                }

                // první podle priority, pak FIFO
                zaznamFronty = _fronta
                    .OrderBy(x => x.Priorita)
                    .First();

                // OrderBy is a stable sort, so among equal Priorita values the earliest added
                // record is taken. The record is removed before processing, so an add for the same
                // pair during processing queues another run.
                _fronta.Remove(zaznamFronty);
            }

            // Awaited outside the lock, so adding is not blocked while a record is processed.
            await ZpracujEntituAsync(zaznamFronty, ct);
        }
    }

    private async Task ZpracujEntituAsync(ZaznamFronty zaznamFronty, CancellationToken ct)
    {
        // Each record gets its own DI scope, disposed after that record, so scoped services are
        // not shared between records.
        await using var scope = _scopeFactory.CreateAsyncScope();

        try
        {
            _logger.LogDebug("Správce fronty - Zpracovávám entitu: {Entita}, {SmerSynchronizace}", zaznamFronty.Entita, zaznamFronty.SmerSynchronizace);
            // Records with any other direction are skipped without logging.
            if (zaznamFronty.SmerSynchronizace == SmerSynchronizace.Helios_Raynet)
            {
                switch (zaznamFronty.Entita)
                {
                    case Entita.Uzivatele:
                        var sluzbaUzivatele = scope.ServiceProvider.GetRequiredService<UzivateleService>();
                        await sluzbaUzivatele.SynchronizujUzivateleAsync(zaznamFronty.JeServis, zaznamFronty.Oznaceni, ct);
                        break;
                    case Entita.Organizace:
                        var organizaceSluzba = scope.ServiceProvider.GetRequiredService<OrganizaceService>();
                        await organizaceSluzba.OdesliDoRaynetu(zaznamFronty.JeServis, zaznamFronty.Oznaceni, ct);
                        break;
                    case Entita.KontaktniOsoba:
                        var kontaktniOsobySluzba = scope.ServiceProvider.GetRequiredService<KontaktniOsobaService>();
                        await kontaktniOsobySluzba.OdesliDoRaynetu(zaznamFronty.JeServis, zaznamFronty.Oznaceni, ct);
                        break;
                    case Entita.KmenovaKarta: //Karty
                        var kartyService = scope.ServiceProvider.GetRequiredService<KmenovaKartaService>();
                        await kartyService.OdesliDoRaynetu(zaznamFronty.JeServis, zaznamFronty.Oznaceni, ct);
                        break;
                    case Entita.Objednavka_DosleObj:
                    // Both order kinds go to the same service call; which kind was queued is not
                    // passed on.
                    case Entita.Objednavka_ExpPrikazy:
                        var objednavkaService = scope.ServiceProvider.GetRequiredService<ObjednavkaService>();
                        await objednavkaService.OdesliDoRaynetu(zaznamFronty.JeServis, zaznamFronty.Oznaceni, ct);
                        break;
                    case Entita.Cenik:
                        var cenikService = scope.ServiceProvider.GetRequiredService<CenikService>();
                        await cenikService.OdesliDoRaynetu(zaznamFronty.JeServis, zaznamFronty.Oznaceni, ct);
                        break;
                    default:
                        throw new NotSupportedException($"{zaznamFronty.Entita} - Neznámá entita.");
                }
            }
            else if (zaznamFronty.SmerSynchronizace == SmerSynchronizace.Raynet_Helios)
            {
                switch (zaznamFronty.Entita)
                {
                    case Entita.Uzivatele:
                        // Users use the same call in both directions.
                        var sluzbaUzivatele = scope.ServiceProvider.GetRequiredService<UzivateleService>();
                        await sluzbaUzivatele.SynchronizujUzivateleAsync(zaznamFronty.JeServis, zaznamFronty.Oznaceni, ct);
                        break;
                    case Entita.Organizace:
                        var organizaceSluzba = scope.ServiceProvider.GetRequiredService<OrganizaceService>();
                        await organizaceSluzba.StahniZRaynetu(zaznamFronty.JeServis, zaznamFronty.Oznaceni, zaznamFronty.Parametry!, ct);
                        break;
                    case Entita.KontaktniOsoba:
                        var kontaktniOsobySluzba = scope.ServiceProvider.GetRequiredService<KontaktniOsobaService>();
                        // Parametry is set only through PridejDoFrontyServis. A record here
                        // without parameters throws on this access, and the exception is logged
                        // below.
                        await kontaktniOsobySluzba.StahniZRaynetu(zaznamFronty.JeServis, zaznamFronty.Oznaceni, zaznamFronty.Parametry!.PouzeNesparovane, ct);
                        break;

                    default:
                        throw new NotSupportedException($"{zaznamFronty.Entita} - Neznámá entita.");
                }
            }
        }
        catch (Exception ex)
        {
            // Failures, including NotSupportedException for unhandled entities, are logged and
            // swallowed, so the loop goes on to the next record. The failed record is not queued
            // again.
            _logger.LogError(ex, "{Entita} - Nepovedlo se zpracovat frontu.", zaznamFronty.Entita);
        }
    }
}
