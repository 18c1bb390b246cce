/*
 * Synchronises organisations between Helios and Raynet in both directions. OdesliDoRaynetu reads
 * changed organisations from a SQL log and creates, updates, invalidates or restores them in
 * Raynet. StahniZRaynetu and ZpracujWebhook read companies from Raynet and write them into Helios
 * through ZapisDoHeliosuAsync, which can be limited to the Raynet attributes. A webhook deletion
 * removes the Helios organisation and marks it disabled instead when SQL refuses the delete. Each
 * entry point records a run with one item per record, checks the licence, continues after a record
 * fails and rethrows cancellation.
 */
using System.Text.Json;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Fronta;
using Evsalix.RaynetKonektor.Models.Konfigurace;
using Evsalix.RaynetKonektor.Models.Organizace;
using Evsalix.RaynetKonektor.Models.Organizace.Raynet;
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Models.Webhook;
using Evsalix.RaynetKonektor.Services.HttpVolani;
using Evsalix.RaynetKonektor.Services.Sql;
using Evsalix.RaynetKonektor.Staticke;
using Microsoft.Data.SqlClient;

namespace Evsalix.RaynetKonektor.Services.Entity;

public class OrganizaceService
{
    private readonly ILogger<OrganizaceService> _logger;
    private readonly SqlOrganizaceService _sql;
    private readonly MapovaniUzivAtributuService _mapovaniService;
    private readonly HttpVolaniBaseService _httpVolani;
    private readonly EvsalixLicenceService _evsalixLicence;

    private const Entita _entita = Entita.Organizace;
    private const string _popis = "Organizace";
    private const ApiEntitaRaynet _apiEntitaRaynet = ApiEntitaRaynet.company;

    public OrganizaceService(
        ILogger<OrganizaceService> logger,
        SqlOrganizaceService sql,
        MapovaniUzivAtributuService mapovaniService,
        HttpVolaniBaseService httpVolani,
        EvsalixLicenceService evsalixLicence)
    {
        _logger = logger;
        _sql = sql;
        _mapovaniService = mapovaniService;
        _httpVolani = httpVolani;
        _evsalixLicence = evsalixLicence;
    }

    public async Task OdesliDoRaynetu(bool jeServis, string oznaceni, CancellationToken ct)
    {
        _logger.LogDebug("{Popis} - Začínám odeslání do Raynetu", _popis);

        InfoPrubehBehu infoBehu = new InfoPrubehBehu(oznaceni, _entita, SmerSynchronizace.Helios_Raynet);
        // The run row is inserted before the try block so the update at the end of the method
        // always has an Id, even after a licence or loading failure.
        infoBehu.Id = await _sql.InsertSynchronizaceBehyAsync(infoBehu, ct);
        using var scopeBehu = _logger.BeginScope("Běh {IdSynchronizaceBehy} ({Oznaceni}, servis: {JeServis})", infoBehu.Id, infoBehu.Oznaceni, jeServis);

        try
        {
            var platnost = _evsalixLicence.StavLicence();
            if (!platnost.JePlatna)
            {
                throw new InvalidOperationException("Neplatná licence: " + platnost.Zprava);
            }

            // The mapping has to be loaded before NactiZLoguAsync, PridejUzivSloupceAsync and
            // ToRaynetDTO read it through DejMapovani.
            await _mapovaniService.ZiskejMapovani(_entita, ct);

            // Records come from the change log for this run Id and the servis flag, not from the
            // whole organisation table.
            List<OrganizaceDB> lOrganizace = await _sql.NactiZLoguAsync(infoBehu.Id, jeServis, _mapovaniService.DejMapovani(), ct);
            await _sql.PridejUzivSloupceAsync(lOrganizace, _mapovaniService.DejMapovani(), ct);
            _logger.LogInformation("{Popis} - Začínám odeslání do Raynetu - Počet k odeslání: {Pocet}", _popis, lOrganizace.Count);

            foreach (var organizace in lOrganizace)
            {
                _logger.LogDebug("{Popis} - Zpracovávám záznam {InfoKolik}", _popis, $"{infoBehu.PocetZpracovanych + 1}/{lOrganizace.Count}");
                // A record flagged JeDelete is D even when it has a Raynet ID. Otherwise an
                // existing RaynetCompanyId means U and a missing one means I.
                InfoPrubehPolozkaBehu infoPolozky = new InfoPrubehPolozkaBehu(infoBehu, organizace.Id, organizace.JeDelete ? SynchronizaceBehyPolozky_Typ.D : organizace.RaynetCompanyId.HasValue ? SynchronizaceBehyPolozky_Typ.U : SynchronizaceBehyPolozky_Typ.I);

                try
                {
                    switch (infoPolozky.Typ)
                    {
                        case SynchronizaceBehyPolozky_Typ.I:
                        {
                            _logger.LogDebug("Insert ID: {Id}", organizace.Id);
                            var content = JsonContent.Create(organizace.ToRaynetDTO(_mapovaniService));
                            int companyId = await _httpVolani.ApiZalozAsync(_popis, _apiEntitaRaynet, content, ct);
                            // The Raynet ID is written back at once, so later runs treat the
                            // organisation as an update.
                            await _sql.UpdateRaynetIdAsync(companyId, organizace.Id, ct);
                            break;
                        }
                        case SynchronizaceBehyPolozky_Typ.U:
                        {
                            _logger.LogDebug("Update ID: {Id}", organizace.Id);
                            int companyId = organizace.RaynetCompanyId!.Value;
                            // With Stav 2 only the invalidation is sent. The break skips the field
                            // update, so changes to other fields are not sent to Raynet.
                            if (organizace.Stav == 2)
                            {
                                // zakázaná organizace se v Raynetu zneplatní
                                await _httpVolani.ApiZneplatniByRayIdAsync(_popis, _apiEntitaRaynet, companyId, infoPolozky, true, ct);
                                break;
                            }

                            // The payload is built before any Raynet call, so a conversion error
                            // aborts the record before the restore or the update.
                            var content = JsonContent.Create(organizace.ToRaynetDTO(_mapovaniService));
                            // organizaci zneplatněné v Raynetu, která je v HeIn opět platná, se obnoví platnost
                            var organizaceRay = await _httpVolani.ApiStahniByRayIdAsync<RaynetOrganizaceDetail>(_popis, _apiEntitaRaynet, companyId, ct);
                            // An invalidated Raynet company is restored first and then updated. A
                            // valid one skips the extra call and is only updated.
                            if (organizaceRay.RowAccess == "INVALID")
                            {
                                await _httpVolani.ApiObnoveniPlatnostiByRayIdAsync(_popis, _apiEntitaRaynet, companyId, ct);
                            }
                            await _httpVolani.ApiUpravAsync(_popis, _apiEntitaRaynet, companyId, content, ct);
                            break;
                        }
                        case SynchronizaceBehyPolozky_Typ.D:
                            _logger.LogDebug("Delete ID: {Id}", organizace.Id);
                            // The delete goes by the Helios ID rather than the Raynet ID, so the
                            // record's RaynetCompanyId is not needed here.
                            await _httpVolani.ApiZneplatniByIdHeInAsync(_popis, _apiEntitaRaynet, organizace.Id, infoPolozky, true, ct);
                            break;
                        default:
                            throw new Exception("Nepodporovaný typ akce, očekává se I, U, D");
                    }
                    infoPolozky.Uspech();
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw; // propouštíme dál, ničemu nevadí
                }
                catch (Exception ex)
                {
                    infoPolozky.Chyba(ex);
                    _logger.LogError(ex, "{Popis} - Chyba odesílání záznamu", _popis);
                }

                // Written after both success and a handled failure. A rethrown cancellation skips
                // it.
                await _sql.InsertSynchronizaceBehyPolozkyAsync(infoPolozky, ct);
            }

            infoBehu.NastavStav();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // propouštíme dál, ničemu nevadí
        }
        catch (Exception ex)
        {
            infoBehu.NastavStav(SynchronizaceBehy_Stav.Neuspesna);
            infoBehu.Zpravy.Add(ex.Message);
            _logger.LogError(ex, "{Popis} - Chyba odesílání vše", _popis);
        }

        await _sql.UpdateSynchronizaceBehyAsync(infoBehu, ct);
        _logger.LogInformation("{Popis} – běh dokončen: {Stav}, úspěšně {Uspesne}, neúspěšně {Neuspesne}", _popis, infoBehu.Stav, infoBehu.PocUspesne, infoBehu.PocNeuspesne);
    }

    public async Task StahniZRaynetu(bool jeServis, string oznaceni, ParametryFronty parametry, CancellationToken ct)
    {
        _logger.LogDebug("{Popis} - Začínám stažení z Raynetu", _popis);

        InfoPrubehBehu infoBehu = new InfoPrubehBehu(oznaceni, _entita, SmerSynchronizace.Raynet_Helios);
        infoBehu.Id = await _sql.InsertSynchronizaceBehyAsync(infoBehu, ct);
        using var scopeBehu = _logger.BeginScope("Běh {IdSynchronizaceBehy} ({Oznaceni}, servis: {JeServis})", infoBehu.Id, infoBehu.Oznaceni, jeServis);

        try
        {
            var platnost = _evsalixLicence.StavLicence();
            if (!platnost.JePlatna)
            {
                throw new InvalidOperationException("Neplatná licence: " + platnost.Zprava);
            }

            await _mapovaniService.ZiskejMapovani(_entita, ct);

            // No filter parameters are passed, so every company this call returns is considered.
            List<RaynetOrganizaceDetail> lOrganizaceRay = await _httpVolani.ApiStahniAsync<RaynetOrganizaceDetail>(_popis, _apiEntitaRaynet, new(), ct);

            if (parametry.PouzeNesparovane)
            {
                // pouze organizace, jejichž Raynet ID nemá žádná organizace v HeIn
                HashSet<int> nesparovane = (await _sql.ZjistiNesparovane(lOrganizaceRay.Select(x => x.Id).ToList(), ct)).ToHashSet();
                // Filtering happens before the count is logged, so the logged count and the item
                // rows cover only unpaired companies.
                lOrganizaceRay = lOrganizaceRay.Where(x => nesparovane.Contains(x.Id)).ToList();
            }
            _logger.LogInformation("{Popis} - Začínám stažení z Raynetu - Počet ke zpracování: {Pocet}", _popis, lOrganizaceRay.Count);

            foreach (var organizaceRay in lOrganizaceRay)
            {
                _logger.LogDebug("{Popis} - Zpracovávám záznam {InfoKolik}", _popis, $"{infoBehu.PocetZpracovanych + 1}/{lOrganizaceRay.Count}");
                InfoPrubehPolozkaBehu infoPolozky = new InfoPrubehPolozkaBehu(infoBehu, null, SynchronizaceBehyPolozky_Typ.U);

                try
                {
                    // UpdatePouzeRaynetAtr from the queue parameters decides between a full upsert
                    // and an update limited to the Raynet attributes.
                    await ZapisDoHeliosuAsync(organizaceRay, infoPolozky, parametry.UpdatePouzeRaynetAtr, ct);
                    infoPolozky.Uspech();
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw; // propouštíme dál, ničemu nevadí
                }
                catch (Exception ex)
                {
                    infoPolozky.Chyba(ex);
                    // The Raynet ID goes into the log because a failed item has no Helios record
                    // ID.
                    _logger.LogError(ex, "{Popis} - Chyba stahování záznamu (Ray ID: {RaynetId})", _popis, organizaceRay.Id);
                }

                await _sql.InsertSynchronizaceBehyPolozkyAsync(infoPolozky, ct);
            }

            infoBehu.NastavStav();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // propouštíme dál, ničemu nevadí
        }
        catch (Exception ex)
        {
            infoBehu.NastavStav(SynchronizaceBehy_Stav.Neuspesna);
            infoBehu.Zpravy.Add(ex.Message);
            // A failure outside the loop, such as the licence check or the download, marks the
            // whole run as failed.
            _logger.LogError(ex, "{Popis} - Chyba stahování vše", _popis);
        }

        await _sql.UpdateSynchronizaceBehyAsync(infoBehu, ct);
        _logger.LogInformation("{Popis} – běh dokončen: {Stav}, úspěšně {Uspesne}, neúspěšně {Neuspesne}", _popis, infoBehu.Stav, infoBehu.PocUspesne, infoBehu.PocNeuspesne);
    }

    public async Task ZpracujWebhook(WebhookEvent webhookEvent, CancellationToken ct)
    {
        _logger.LogDebug("{Popis} - zpracování webhooku", _popis);
        try
        {
            // The configuration is loaded before the run row exists, so a failure here is only
            // logged by the outermost catch and leaves no run row.
            KonfiguracePluginu konfiguracePluginu = await _sql.NactiKonfiguraciPluginu(ct);

            InfoPrubehBehu infoBehu = new InfoPrubehBehu(PomFunk.OznaceniWebhook(), _entita, SmerSynchronizace.Raynet_Helios);
            infoBehu.Id = await _sql.InsertSynchronizaceBehyAsync(infoBehu, ct);
            using var scopeBehu = _logger.BeginScope("Běh {IdSynchronizaceBehy} ({Oznaceni}, webhook {WebhookTyp}, RaynetId: {RaynetId})",
                    infoBehu.Id, infoBehu.Oznaceni, webhookEvent.Type, webhookEvent.Data.EntityId);

            try
            {
                var platnost = _evsalixLicence.StavLicence();
                if (!platnost.JePlatna)
                    throw new InvalidOperationException($"Neplatná licence: {platnost.Zprava}");

                int companyId = webhookEvent.Data.EntityId;
                // The item type comes straight from the event: "record.deleted" gives D, and every
                // other event type starts as U.
                InfoPrubehPolozkaBehu infoPolozky = new InfoPrubehPolozkaBehu(infoBehu, null, webhookEvent.Type == "record.deleted" ? SynchronizaceBehyPolozky_Typ.D : SynchronizaceBehyPolozky_Typ.U);
                try
                {
                    // Only two-way or Raynet-to-Helios synchronisation of organisations lets the
                    // event change Helios. Otherwise the item gets a message and still ends as
                    // successful.
                    if (konfiguracePluginu.Organizace.TypSynchronizace == TypSynchronizace.Obousmerna || konfiguracePluginu.Organizace.TypSynchronizace == TypSynchronizace.Raynet_Helios)
                    {
                        await _mapovaniService.ZiskejMapovani(_entita, ct);

                        if (infoPolozky.Typ == SynchronizaceBehyPolozky_Typ.D)
                        {
                            // This lookup only finds the Helios Id for the log, so it passes a new
                            // empty mapping argument instead of DejMapovani.
                            OrganizaceBase? organizace = await _sql.NactiZaznamByRaynetIdAsync(companyId, new(), ct);
                            if (organizace == null)
                            {
                                // A deletion for an unknown company is not an error. The item ends
                                // as successful with this message.
                                infoPolozky.Zpravy.Add($"Organizace (Ray ID: {companyId}) v HeIn neexistuje");
                            }
                            else
                            {
                                infoPolozky.IdZaznamu = organizace.Id;
                                try
                                {
                                    // Only a SqlException falls back to disabling the
                                    // organisation. Any other exception goes to the item catch and
                                    // marks the item failed.
                                    await _sql.SmazByRayIdAsync(companyId, ct);
                                }
                                catch (SqlException ex)
                                {
                                    // organizaci HeIn nedovolí smazat (např. je použita na dokladech), zůstane jako zakázaná
                                    await _sql.UpdateNaStavZakazanaOrganizaceAsync(companyId, ct);
                                    // The item is still counted as successful, with the SQL
                                    // message kept in the item messages.
                                    infoPolozky.Zpravy.Add("Organizaci nelze smazat, nastavena jako zakázaná: " + ex.Message);
                                }
                            }
                        }
                        else
                        {
                            var organizaceRay = await _httpVolani.ApiStahniByRayIdAsync<RaynetOrganizaceDetail>(_popis, _apiEntitaRaynet, companyId, ct);
                            // Webhooks always do a full upsert, never the Raynet-attributes-only
                            // update.
                            await ZapisDoHeliosuAsync(organizaceRay, infoPolozky, false, ct);
                        }
                    }
                    else
                        infoPolozky.Zpravy.Add("Tento typ synchronizace není povolen");

                    infoPolozky.Uspech();
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    infoPolozky.Chyba(ex);
                    _logger.LogError(ex, "Webhook - {Popis} - Chyba zpracování, event: {Event}", _popis, JsonSerializer.Serialize(webhookEvent));
                }

                await _sql.InsertSynchronizaceBehyPolozkyAsync(infoPolozky, ct);

                //Dokončení běhu
                infoBehu.NastavStav();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                infoBehu.NastavStav(SynchronizaceBehy_Stav.Neuspesna);
                infoBehu.Zpravy.Add(ex.Message);
                _logger.LogError(ex, "{Popis} - Chyba zpracování běhu webhook", _popis);
            }

            // Runs after success or a handled run failure, whatever the outcome of the single
            // item.
            await _sql.UpdateSynchronizaceBehyAsync(infoBehu, ct);

            _logger.LogInformation("{Popis} – běh dokončen: {Stav}, úspěšně {Uspesne}, neúspěšně {Neuspesne}", _popis, infoBehu.Stav, infoBehu.PocUspesne, infoBehu.PocNeuspesne);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Reached when the configuration load, the run insert or the final update throws. Only
            // the serialised event is logged.
            _logger.LogError(ex, "Nemělo by nastat, spadnutí při webhooku: {Event}", JsonSerializer.Serialize(webhookEvent));
        }
    }

    /// <summary>
    /// Writes one Raynet company into Helios and fills the item's type, record ID, change log and
    /// messages. In attribute-only mode it updates an already paired organisation and returns;
    /// otherwise it upserts and, for a newly created organisation, sends the Helios ID back to
    /// Raynet as ExtId.
    /// </summary>
    private async Task ZapisDoHeliosuAsync(RaynetOrganizaceDetail organizaceRay, InfoPrubehPolozkaBehu infoPolozky, bool pouzeRaynetAtr, CancellationToken ct)
    {
        // The conversion runs before the mode check, so both branches work with the same converted
        // object.
        OrganizaceBase organizace = organizaceRay.ToHelios(_mapovaniService);

        if (pouzeRaynetAtr)
        {
            // zapisují se pouze Raynet atributy, nespárovaná organizace se nezakládá
            infoPolozky.IdZaznamu = await _sql.UpdatePouzeRaynetichAtrAsync(organizace, ct);
            // A null ID means no Helios organisation is paired with this Raynet ID. The item stays
            // successful, with a message.
            if (infoPolozky.IdZaznamu == null)
                infoPolozky.Zpravy.Add($"Organizace (Ray ID: {organizaceRay.Id}) není v HeIn spárována, nezakládá se");
            // This return skips the change log, so attribute-only updates leave LogZmeny unset and
            // the type left as set by the caller.
            return;
        }

        // The current record is read before the upsert so the change log holds both states, and so
        // that creation can be told apart from update.
        OrganizaceBase? puvodni = await _sql.NactiZaznamByRaynetIdAsync(organizaceRay.Id, _mapovaniService.DejMapovani(), ct);
        // The type depends only on whether the Raynet ID was already paired in Helios before the
        // upsert.
        infoPolozky.Typ = puvodni == null ? SynchronizaceBehyPolozky_Typ.I : SynchronizaceBehyPolozky_Typ.U;
        infoPolozky.LogZmeny = JsonSerializer.Serialize(new
        {
            puvodni,
            sZmenou = organizace
        });
        // A null result leaves no record ID and skips the ExtId step below.
        infoPolozky.IdZaznamu = await _sql.UpsertAsync(organizace, _mapovaniService.DejMapovani(), ct);

        // organizace založená z Raynetu dostane ExtId, aby šla později zneplatnit podle IdHeIn
        if (puvodni == null && infoPolozky.IdZaznamu.HasValue)
        {
            // Sent only when the organisation was new in Helios and the upsert returned its ID;
            // the ID is sent as text.
            await _httpVolani.ApiOdesliExtIdAsync(_popis, _apiEntitaRaynet, organizaceRay.Id, infoPolozky.IdZaznamu.Value.ToString(), ct);
        }
    }
}
