/*
 * Synchronises contact persons between Helios and Raynet in both directions. OdesliDoRaynetu sends
 * SQL records to Raynet as inserts, updates or invalidations, then aligns each person's company
 * relationships in SynchronizujVztahyAsync, which uses ProvolejVztahAsync for the relationship
 * endpoints. StahniZRaynetu and ZpracujWebhook read persons from Raynet and write them to Helios
 * through UlozDoHeliosAsync; the webhook path also deletes by Raynet ID. Every entry point records
 * a run row with one item row per record, checks the licence first, logs and continues when a
 * record fails, and rethrows cancellation. The mapping must be loaded with ZiskejMapovani before
 * DejMapovani or the DTO conversions use it.
 */
using System.Text.Json;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Konfigurace;
using Evsalix.RaynetKonektor.Models.KontaktniOsoba;
using Evsalix.RaynetKonektor.Models.KontaktniOsoba.Raynet;
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Models.Webhook;
using Evsalix.RaynetKonektor.Services.HttpVolani;
using Evsalix.RaynetKonektor.Services.Sql;
using Evsalix.RaynetKonektor.Staticke;

namespace Evsalix.RaynetKonektor.Services.Entity;

public class KontaktniOsobaService
{
    private readonly ILogger<KontaktniOsobaService> _logger;
    private readonly SqlKontaktniOsobaService _sql;
    private readonly SqlOrganizaceService _sqlOrganizace;
    private readonly MapovaniUzivAtributuService _mapovaniService;
    private readonly HttpVolaniBaseService _httpVolani;
    private readonly EvsalixLicenceService _evsalixLicence;

    private const Entita _entita = Entita.KontaktniOsoba;
    private const string _popis = "Kontaktní osoba";
    private const ApiEntitaRaynet _apiEntitaRaynet = ApiEntitaRaynet.person;

    public KontaktniOsobaService(
        ILogger<KontaktniOsobaService> logger,
        SqlKontaktniOsobaService sql,
        SqlOrganizaceService sqlOrganizace,
        MapovaniUzivAtributuService mapovaniService,
        HttpVolaniBaseService httpVolani,
        EvsalixLicenceService evsalixLicence)
    {
        _logger = logger;
        _sql = sql;
        _sqlOrganizace = sqlOrganizace;
        _mapovaniService = mapovaniService;
        _httpVolani = httpVolani;
        _evsalixLicence = evsalixLicence;
    }

    //------------------------------------------------ Helios -> Raynet ------------------------------------------------
    public async Task OdesliDoRaynetu(bool jeServis, string oznaceni, CancellationToken ct)
    {
        _logger.LogDebug("{Popis} - Začínám odeslání do Raynetu", _popis);

        InfoPrubehBehu infoBehu = new InfoPrubehBehu(oznaceni, _entita, SmerSynchronizace.Helios_Raynet);
        // Inserting the run row before the try block gives the final UpdateSynchronizaceBehyAsync
        // an Id even when the licence check or the loading fails.
        infoBehu.Id = await _sql.InsertSynchronizaceBehyAsync(infoBehu, ct);
        using var scopeBehu = _logger.BeginScope("Běh {IdSynchronizaceBehy} ({Oznaceni}, servis: {JeServis})", infoBehu.Id, infoBehu.Oznaceni, jeServis);

        try
        {
            var platnost = _evsalixLicence.StavLicence();
            if (!platnost.JePlatna)
            {
                throw new InvalidOperationException("Neplatná licence: " + platnost.Zprava);
            }

            // Loads the user-attribute mapping that NactiAsync, PridejUzivSloupceAsync and
            // ToRaynetDTO read through DejMapovani, so this call must come before them.
            await _mapovaniService.ZiskejMapovani(_entita, ct);

            // The run Id is passed along with the servis flag and the mapping to select the
            // persons for this run.
            List<KontaktniOsobaDB> lKontaktniOsoby = await _sql.NactiAsync(infoBehu.Id, jeServis, _mapovaniService.DejMapovani(), ct);
            await _sql.PridejUzivSloupceAsync(lKontaktniOsoby, _mapovaniService.DejMapovani(), ct);
            _logger.LogInformation("{Popis} - Začínám odeslání do Raynetu - Počet k odeslání: {Pocet}", _popis, lKontaktniOsoby.Count);

            foreach (var kontaktniOsoba in lKontaktniOsoby)
            {
                _logger.LogDebug("{Popis} - Zpracovávám záznam {InfoKolik}", _popis, $"{infoBehu.PocetZpracovanych + 1}/{lKontaktniOsoby.Count}");
                // Deletion wins over everything else: a record flagged JeDelete is type D even
                // when it has a Raynet ID. Otherwise an existing RaynetPersonId means U and a
                // missing one means I.
                InfoPrubehPolozkaBehu infoPolozky = new InfoPrubehPolozkaBehu(infoBehu, kontaktniOsoba.Id, kontaktniOsoba.JeDelete ? SynchronizaceBehyPolozky_Typ.D : kontaktniOsoba.RaynetPersonId.HasValue ? SynchronizaceBehyPolozky_Typ.U : SynchronizaceBehyPolozky_Typ.I);

                try
                {
                    switch (infoPolozky.Typ)
                    {
                        case SynchronizaceBehyPolozky_Typ.I:
                        {
                            _logger.LogDebug("Insert ID: {Id}", kontaktniOsoba.Id);
                            var content = JsonContent.Create(kontaktniOsoba.ToRaynetDTO(_mapovaniService));
                            int personId = await _httpVolani.ApiZalozAsync(_popis, _apiEntitaRaynet, content, ct);
                            // The new Raynet ID is stored before the relationships are synced. If
                            // the relationship step then throws, the item is recorded as failed,
                            // but the next run sees the ID and updates the person instead of
                            // creating it again.
                            await _sql.UpdateRaynetIdAsync(personId, kontaktniOsoba.Id, ct);

                            // nová osoba v Raynetu ještě žádné vztahy nemá
                            await SynchronizujVztahyAsync(personId, kontaktniOsoba, new List<RaynetRelationshipDetail>(), ct);
                            break;
                        }
                        case SynchronizaceBehyPolozky_Typ.U:
                        {
                            _logger.LogDebug("Update ID: {Id}", kontaktniOsoba.Id);
                            var content = JsonContent.Create(kontaktniOsoba.ToRaynetDTO(_mapovaniService));
                            // The ! holds because type U is chosen only when RaynetPersonId has a
                            // value.
                            int personId = kontaktniOsoba.RaynetPersonId!.Value;
                            await _httpVolani.ApiUpravAsync(_popis, _apiEntitaRaynet, personId, content, ct);

                            // stávající vztahy (i s jejich ID) zná jen Raynet, SQL je nevrací
                            var osobaRay = await _httpVolani.ApiStahniByRayIdAsync<RaynetKontaktniOsobaDetail>(_popis, _apiEntitaRaynet, personId, ct);
                            // A detail without a Relationships list is treated as having no
                            // relationships, so every Helios company gets a new relationship.
                            await SynchronizujVztahyAsync(personId, kontaktniOsoba, osobaRay.Relationships ?? new List<RaynetRelationshipDetail>(), ct);
                            break;
                        }
                        case SynchronizaceBehyPolozky_Typ.D:
                            // smazaná osoba už nemá _RaynetPersonId (EXT je smazaná), proto podle ExtId HeIn:{Id}
                            _logger.LogDebug("Delete ID: {Id}", kontaktniOsoba.Id);
                            // The true argument is passed as given.
                            await _httpVolani.ApiZneplatniByIdHeInAsync(_popis, _apiEntitaRaynet, kontaktniOsoba.Id, infoPolozky, true, ct);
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

                // Written after both success and a handled failure, one row per person. A rethrown
                // cancellation skips it.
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

    /// <summary>
    /// Srovná vztahy osoby k organizacím v Raynetu podle Heliosu (RaynetCompanyIds_l, RaynetPrimaryRelationshipCompanyId):
    /// chybějící založí, primární nastaví, vztahy ke spárovaným organizacím, které osoba v Heliosu už nemá, smaže.
    /// </summary>
    private async Task SynchronizujVztahyAsync(int personId, KontaktniOsobaDB kontaktniOsoba, List<RaynetRelationshipDetail> lVztahyRay, CancellationToken ct)
    {
        // Distinct keeps a company listed twice in Helios from getting two relationships in the
        // loop below.
        List<int> lCompanyIds = kontaktniOsoba.RaynetCompanyIds_l.Distinct().ToList();

        // lVztahyRay is the caller's list and is extended in this loop. A relationship whose
        // Company is null matches no company ID.
        foreach (int companyId in lCompanyIds.Where(x => !lVztahyRay.Any(v => v.Company?.Id == x)))
        {
            _logger.LogDebug("Zakládám vztah RaynetCompanyId: {Id}", companyId);
            string jsonOdpoved = await ProvolejVztahAsync(HttpMethod.Put, $"{_apiEntitaRaynet}/{personId}/relationship/", JsonContent.Create(new RaynetRelationshipPut { Company = companyId }), "založení vztahu", ct);
            // An empty or unreadable body throws here, so the relationship is not added to the
            // list and the whole person is recorded as failed.
            RaynetObecnyResponse_s odpoved = JsonSerializer.Deserialize<RaynetObecnyResponse_s>(jsonOdpoved)
                ?? throw new Exception($"API - {_popis} - založení vztahu - Nedeserializovatelná odpověď: {jsonOdpoved}");
            // success is compared as the string "true". Any other value, including "false", throws
            // with the full response text.
            if (odpoved.Success != "true")
                throw new InvalidOperationException($"API - {_popis} - založení vztahu - vrátilo neúspěšnou odpověď (success != \"true\"). Odpověď: {jsonOdpoved}");

            // The new relationship is added with the ID Raynet returned, so the primary lookup
            // below can find it. The delete step skips it because its company is in lCompanyIds.
            lVztahyRay.Add(new RaynetRelationshipDetail { Id = odpoved.Data.Id, Company = new RaynetCompanyDetail { Id = companyId } });
        }

        // When RaynetPrimaryRelationshipCompanyId is null, no relationship matches and no primary
        // is set.
        var primarni = lVztahyRay.FirstOrDefault(x => x.Company?.Id != null && x.Company.Id == kontaktniOsoba.RaynetPrimaryRelationshipCompanyId);
        // Primary != true also covers null, so a relationship with an unknown flag is set as
        // primary. One that is already primary sends no request.
        if (primarni != null && primarni.Primary != true)
        {
            _logger.LogDebug("Nastavuji primární vztah RaynetRelationshipId: {Id}", primarni.Id);
            await ProvolejVztahAsync(HttpMethod.Post, $"{_apiEntitaRaynet}/{personId}/relationship/{primarni.Id}/setPrimary/", null, "nastavení primárního vztahu", ct);
        }

        // vztahy k organizacím, které Helios nezná (nespárované), zůstávají - jako u SqlKontaktniOsobaService.UpsertAsync
        var lVztahyKeSmazani = lVztahyRay.Where(x => x.Id.HasValue && !lCompanyIds.Contains(x.Company?.Id ?? 0)).ToList();
        // Example: Helios companies {10, 20}, Raynet relationships to {10, 30, 40}, and company 40
        // not paired with any Helios organisation. The loop above creates 20, lVztahyKeSmazani is
        // {30, 40}, and only 30 is deleted. A relationship without a company is checked as company
        // ID 0.
        HashSet<int> nesparovane = (await _sqlOrganizace.ZjistiNesparovane(lVztahyKeSmazani.Select(x => x.Company?.Id ?? 0).ToList(), ct)).ToHashSet();
        foreach (var vztah in lVztahyKeSmazani.Where(x => !nesparovane.Contains(x.Company?.Id ?? 0)))
        {
            _logger.LogDebug("Mažu vztah RaynetRelationshipId: {Id}", vztah.Id);
            await ProvolejVztahAsync(HttpMethod.Delete, $"{_apiEntitaRaynet}/{personId}/relationship/{vztah.Id}/", null, "smazání vztahu", ct);
        }
    }

    /// <summary>
    /// Volání vztahů osoby (person/{id}/relationship/...), cestu základní metody HttpVolaniBaseService nesestaví
    /// </summary>
    private async Task<string> ProvolejVztahAsync(HttpMethod httpMethod, string specUrl, JsonContent? jC, string popisApi, CancellationToken ct)
    {
        using HttpResponseMessage response = await _httpVolani.ProvolejRaynet(httpMethod, specUrl, jC, ct);
        // The body is read before the status check, so the error message can include what Raynet
        // returned.
        string jsonOdpoved = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            // A non-success status throws, which aborts the rest of SynchronizujVztahyAsync for
            // this person.
            throw new InvalidOperationException(
                $"API - {_popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {jsonOdpoved}");
        }

        // The response is disposed when the method returns; callers get only the body text.
        return jsonOdpoved;
    }

    //------------------------------------------------ Raynet -> Helios ------------------------------------------------
    public async Task StahniZRaynetu(bool jeServis, string oznaceni, bool pouzeNesparovane, CancellationToken ct)
    {
        _logger.LogDebug("{Popis} - Začínám stažení z Raynetu", _popis);

        InfoPrubehBehu infoBehu = new InfoPrubehBehu(oznaceni, _entita, SmerSynchronizace.Raynet_Helios);
        // As in the upload, the run row exists before the try block so the final update always has
        // an Id.
        infoBehu.Id = await _sql.InsertSynchronizaceBehyAsync(infoBehu, ct);
        using var scopeBehu = _logger.BeginScope("Běh {IdSynchronizaceBehy} ({Oznaceni}, servis: {JeServis})", infoBehu.Id, infoBehu.Oznaceni, jeServis);

        try
        {
            var platnost = _evsalixLicence.StavLicence();
            if (!platnost.JePlatna)
            {
                throw new InvalidOperationException("Neplatná licence: " + platnost.Zprava);
            }

            // The mapping must be loaded before UlozDoHeliosAsync, which reads it both through
            // ToHelios and through DejMapovani.
            await _mapovaniService.ZiskejMapovani(_entita, ct);

            // An empty parameter list sends no filter, so the list holds every person that this
            // call returns.
            List<RaynetKontaktniOsobaDetail> lOsobyRay = await _httpVolani.ApiStahniAsync<RaynetKontaktniOsobaDetail>(_popis, _apiEntitaRaynet, new(), ct);

            if (pouzeNesparovane)
            {
                // vrací Raynet ID osob, které žádná osoba v Heliosu nemá v _RaynetPersonId
                HashSet<int> nesparovane = (await _sql.ZjistiNesparovane(lOsobyRay.Select(x => x.Id).ToList(), ct)).ToHashSet();
                // With the flag set, persons already paired with a Helios person are skipped
                // entirely and get no item row.
                lOsobyRay = lOsobyRay.Where(x => nesparovane.Contains(x.Id)).ToList();
            }

            _logger.LogInformation("{Popis} - Začínám stažení z Raynetu - Počet ke zpracování: {Pocet}", _popis, lOsobyRay.Count);

            foreach (var osobaRay in lOsobyRay)
            {
                _logger.LogDebug("{Popis} - Zpracovávám záznam {InfoKolik}", _popis, $"{infoBehu.PocetZpracovanych + 1}/{lOsobyRay.Count}");
                InfoPrubehPolozkaBehu infoPolozky = new InfoPrubehPolozkaBehu(infoBehu, null, SynchronizaceBehyPolozky_Typ.I);

                try
                {
                    // vztahy k organizacím (relationships) vrací jen detail osoby, seznam je nemá
                    var osobaDetail = await _httpVolani.ApiStahniByRayIdAsync<RaynetKontaktniOsobaDetail>(_popis, _apiEntitaRaynet, osobaRay.Id, ct);
                    // Each person needs one extra detail request, because the list result is not
                    // passed to Helios directly.
                    await UlozDoHeliosAsync(osobaDetail, infoPolozky, ct);
                    infoPolozky.Uspech();
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw; // propouštíme dál, ničemu nevadí
                }
                catch (Exception ex)
                {
                    infoPolozky.Chyba(ex);
                    _logger.LogError(ex, "{Popis} - Chyba stahování záznamu", _popis);
                }

                // One item row per Raynet person. A rethrown cancellation skips it.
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
            _logger.LogError(ex, "{Popis} - Chyba stahování vše", _popis);
        }

        await _sql.UpdateSynchronizaceBehyAsync(infoBehu, ct);
        _logger.LogInformation("{Popis} – běh dokončen: {Stav}, úspěšně {Uspesne}, neúspěšně {Neuspesne}", _popis, infoBehu.Stav, infoBehu.PocUspesne, infoBehu.PocNeuspesne);
    }

    /// <summary>
    /// The outer try catches anything the inner handlers do not, such as a failure to load the
    /// configuration or to insert the run row. Such a failure is only logged, and in those cases no
    /// run row is written or updated.
    /// </summary>
    public async Task ZpracujWebhook(WebhookEvent webhookEvent, CancellationToken ct)
    {
        _logger.LogDebug("{Popis} - zpracování webhooku", _popis);
        try
        {
            // The configuration is read before the run row is created, so a failure here leaves no
            // run row at all.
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

                InfoPrubehPolozkaBehu infoPolozky = new InfoPrubehPolozkaBehu(infoBehu, null, SynchronizaceBehyPolozky_Typ.I);
                try
                {
                    // Only two-way or Raynet-to-Helios synchronisation of persons lets the event
                    // change Helios. Otherwise only a message is added and the item still ends as
                    // successful.
                    if (konfiguracePluginu.KontaktniOsoby.TypSynchronizace == TypSynchronizace.Obousmerna || konfiguracePluginu.KontaktniOsoby.TypSynchronizace == TypSynchronizace.Raynet_Helios)
                    {
                        await _mapovaniService.ZiskejMapovani(_entita, ct);

                        // Any type other than "record.deleted" is handled as a create or change,
                        // by fetching the current detail from Raynet.
                        if (webhookEvent.Type == "record.deleted")
                        {
                            infoPolozky.Typ = SynchronizaceBehyPolozky_Typ.D;
                            // Deletes by Raynet ID. The item keeps a null record ID because no
                            // Helios record is looked up first.
                            await _sql.SmazByRayIdAsync(webhookEvent.Data.EntityId, ct);
                        }
                        else
                        {
                            var osobaRay = await _httpVolani.ApiStahniByRayIdAsync<RaynetKontaktniOsobaDetail>(_popis, _apiEntitaRaynet, webhookEvent.Data.EntityId, ct);
                            await UlozDoHeliosAsync(osobaRay, infoPolozky, ct);
                        }
                    }
                    else
                        infoPolozky.Zpravy.Add("Tento typ synchronizace není povolen");

                    // Also reached when the synchronisation type is not allowed, so that case
                    // counts as a success carrying a message.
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

            // Reached after success or a handled run failure. The run row is updated even when the
            // item failed.
            await _sql.UpdateSynchronizaceBehyAsync(infoBehu, ct);

            _logger.LogInformation("{Popis} – běh dokončen: {Stav}, úspěšně {Uspesne}, neúspěšně {Neuspesne}", _popis, infoBehu.Stav, infoBehu.PocUspesne, infoBehu.PocNeuspesne);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Nemělo by nastat, spadnutí při webhooku: {Event}", JsonSerializer.Serialize(webhookEvent));
        }
    }

    /// <summary>
    /// Zapíše osobu z Raynetu do Heliosu (upsert + primární vztah), do položky běhu dá typ, ID záznamu a log změny
    /// </summary>
    private async Task UlozDoHeliosAsync(RaynetKontaktniOsobaDetail osobaRay, InfoPrubehPolozkaBehu infoPolozky, CancellationToken ct)
    {
        // The existing record is read before the upsert so the change log can hold the state
        // before and after.
        KontaktniOsobaBase? puvodni = await _sql.NactiZaznamByRaynetIdAsync(osobaRay.Id, _mapovaniService.DejMapovani(), ct);
        KontaktniOsobaBase kontaktniOsoba = osobaRay.ToHelios(_mapovaniService);

        // The type reflects only whether a Helios person with this Raynet ID already existed, not
        // what UpsertAsync actually changed.
        infoPolozky.Typ = puvodni == null ? SynchronizaceBehyPolozky_Typ.I : SynchronizaceBehyPolozky_Typ.U;
        // LogZmeny holds a JSON object with puvodni (null for a new person) and sZmenou, the
        // converted Raynet data.
        infoPolozky.LogZmeny = JsonSerializer.Serialize(new
        {
            puvodni,
            sZmenou = kontaktniOsoba
        });

        _logger.LogDebug("Upsert RaynetPersonId: {Id}", osobaRay.Id);
        // The result may be null. In that case no record ID is stored, and both the primary
        // relationship and the ExtId steps are skipped.
        int? idKontOs = await _sql.UpsertAsync(kontaktniOsoba, _mapovaniService.DejMapovani(), ct);
        infoPolozky.IdZaznamu = idKontOs;

        if (idKontOs.HasValue && kontaktniOsoba.RaynetPrimaryRelationshipCompanyId.HasValue)
        {
            // The primary relationship is written only when Raynet names a primary company. No
            // primary company leaves the Helios relationships untouched here.
            await _sql.UpdateVztahJakoPrimarniAsync(idKontOs.Value, kontaktniOsoba.RaynetPrimaryRelationshipCompanyId.Value, ct);
        }

        // osoba založená v Raynetu dostane ExtId, aby šla později zneplatnit podle IdHeIn
        if (idKontOs.HasValue && kontaktniOsoba.Id == 0)
        {
            // The converted object has Id 0 when ToHelios gave it no Helios ID. Only then is the
            // Helios ID returned by the upsert sent to Raynet as the ExtId.
            await _httpVolani.ApiOdesliExtIdAsync(_popis, _apiEntitaRaynet, osobaRay.Id, idKontOs.Value.ToString(), ct);
        }
    }
}
