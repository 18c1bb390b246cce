/*
 * Synchronizes sales orders between a remote API (reached through _httpVolani) and the database
 * (reached through _sql), one direction per entry point. ZpracujWebhook handles a single incoming
 * event. It opens a run record, checks the licence and the configured sync type, then downloads
 * the order and creates a database header. It writes the new id back as an external id, then adds
 * items and attachments, collecting their errors into one exception. OdesliDoRaynetu loads every
 * pending order from the database view chosen by configuration and, per order, creates a business
 * case, a sales order, the stored remote id and the external id. Both entry points insert a run
 * with InsertSynchronizaceBehyAsync, write one item record per processed order, and close the run
 * with UpdateSynchronizaceBehyAsync; ZiskejMapovani must run before DejMapovani, ToHelios or
 * ToRaynet read the mapping.
 */
using System.Text.Json;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Cenik.Raynet;
using Evsalix.RaynetKonektor.Models.Konfigurace;
using Evsalix.RaynetKonektor.Models.Objednavka;
using Evsalix.RaynetKonektor.Models.Objednavka.Raynet;
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Models.Webhook;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.Extensions.Options;

namespace Evsalix.RaynetKonektor.Services.Entity
{
    public class ObjednavkaService
    {
        private readonly ILogger<ObjednavkaService> _logger;
        private readonly SqlObjednavkaService _sql;
        private readonly MapovaniUzivAtributuService _mapovaniService;
        private readonly HttpVolaniObjednavkaService _httpVolani;
        private readonly GlobalSettings _globalSettings;
        private readonly MenaService _menaService;
        private readonly DokumentService _dokumentService;
        private readonly EvsalixLicenceService _evsalixLicence;

        /// <summary>
        /// Used as the prefix of every log message and as the label passed to each HTTP call.
        /// </summary>
        private const string _popis = "Objednávky";
        /// <summary>
        /// Passed unchanged as the link identifier to every document save in StahniPrilohyAsync.
        /// </summary>
        private const int _identVazby = 1;
        private const ApiEntitaRaynet _apiEntitaRaynet = ApiEntitaRaynet.salesOrder;

        public ObjednavkaService(
            ILogger<ObjednavkaService> logger,
            SqlObjednavkaService sql,
            MapovaniUzivAtributuService mapovaniService,
            HttpVolaniObjednavkaService httpVolani,
            IOptions<GlobalSettings> options,
            MenaService menaService,
            DokumentService dokumentService,
            EvsalixLicenceService evsalixLicence)
        {
            _logger = logger;
            _sql = sql;
            _mapovaniService = mapovaniService;
            _httpVolani = httpVolani;
            _globalSettings = options.Value;
            _menaService = menaService;
            _dokumentService = dokumentService;
            _evsalixLicence = evsalixLicence;
        }

        public async Task ZpracujWebhook(WebhookEvent webhookEvent, CancellationToken ct)
        {
            _logger.LogDebug("{Popis} - zpracování webhooku", _popis);
            try
            {
                KonfiguracePluginu konfiguracePluginu = await _sql.NactiKonfiguraciPluginu(ct);

                // The run's entity follows the configured overview: DosleObjednavky gives
                // Objednavka_DosleObj, any other value gives Objednavka_ExpPrikazy; the direction
                // is always remote to database here.
                InfoPrubehBehu infoBehu = new InfoPrubehBehu(Staticke.PomFunk.OznaceniWebhook(), konfiguracePluginu.Objednavky.SynchronizovanyPrehled == Objednavky_SynchronizovanyPrehled.DosleObjednavky ? Entita.Objednavka_DosleObj : Entita.Objednavka_ExpPrikazy, SmerSynchronizace.Raynet_Helios);
                // The run is inserted before any other work so its Id exists for the log scope and
                // for the item record written later.
                infoBehu.Id = await _sql.InsertSynchronizaceBehyAsync(infoBehu, ct);
                using var scopeBehu = _logger.BeginScope("Běh {IdSynchronizaceBehy} ({Oznaceni}, webhook {WebhookTyp}, RaynetId: {RaynetId})",
                        infoBehu.Id, infoBehu.Oznaceni, webhookEvent.Type, webhookEvent.Data.EntityId);

                try
                {
                    // A failed licence check throws into the run-level catch, which marks the
                    // whole run failed; no item record is written because infoPolozky does not
                    // exist yet.
                    var platnost = _evsalixLicence.StavLicence();
                    if (!platnost.JePlatna)
                        throw new InvalidOperationException($"Neplatná licence: {platnost.Zprava}");

                    // Each event produces exactly one item record; its record id stays null until
                    // a header is created.
                    InfoPrubehPolozkaBehu infoPolozky = new InfoPrubehPolozkaBehu(infoBehu, null, SynchronizaceBehyPolozky_Typ.I);
                    try
                    {
                        // Only two-way or remote-to-database sync does any work; any other setting
                        // only adds a message, and the item still ends as a success.
                        if (konfiguracePluginu.Objednavky.TypSynchronizace == TypSynchronizace.Obousmerna || konfiguracePluginu.Objednavky.TypSynchronizace == TypSynchronizace.Raynet_Helios)
                        {
                            // Loads the mapping that ToHelios and DejMapovani read below; without
                            // this call the header would be built from whatever mapping was loaded
                            // last.
                            await _mapovaniService.ZiskejMapovani(Entita.Objednavka_Aktivity, ct);

                            // Delete events are only noted and marked with type D, and they still
                            // count as a success.
                            if (webhookEvent.Type == "record.deleted")
                            {
                                infoPolozky.Zpravy.Add("Na event delete prozatím nereagujeme.");
                                infoPolozky.Typ = SynchronizaceBehyPolozky_Typ.D;
                            }
                            else if (webhookEvent.Data.ExtIds != null && webhookEvent.Data.ExtIds.Any(x => x.Contains("HeIn:")))
                            {
                                // Any external id containing the prefix means the order is already
                                // linked, so nothing is downloaded or created.
                                infoPolozky.Zpravy.Add($"Objednávka již v HeIn existuje (Ray ID: {webhookEvent.Data.EntityId})");
                            }
                            else
                            {
                                var objednavkaRay = await _httpVolani.ApiStahniByRayIdAsync<RaynetObjednavkaDetail>(_popis, ApiEntitaRaynet.salesOrder, webhookEvent.Data.EntityId, ct);

                                // Only orders carrying exactly the configured import tag are
                                // imported; a null tag list is treated as missing the tag.
                                if (objednavkaRay.Tags == null || !objednavkaRay.Tags.Any(x => x == konfiguracePluginu.Objednavky.Import_Stitek))
                                {
                                    infoPolozky.Zpravy.Add($"Objednávka (Ray ID: {objednavkaRay.Id}) nemá štítek \"{konfiguracePluginu.Objednavky.Import_Stitek}\"");
                                }
                                else
                                {
                                    // The header is created first because its returned id becomes
                                    // the item's record id and the parent of items, attachments
                                    // and the external id.
                                    int idAktivity = await _sql.ZalozHlavickuAsync(objednavkaRay.ToHelios(konfiguracePluginu, _mapovaniService), _mapovaniService.DejMapovani(), ct);
                                    infoPolozky.IdZaznamu = idAktivity;

                                    // The external id is sent right after the header, so the
                                    // remote record points to the new id even if currency, items
                                    // or attachments fail afterwards.
                                    await _httpVolani.ApiOdesliExtIdAsync(_popis, ApiEntitaRaynet.salesOrder, objednavkaRay.Id, idAktivity.ToString(), ct);

                                    var meny = await _menaService.NactiMenyAsync(ct);
                                    // The currency code is the first local currency whose remote
                                    // id matches; when none matches, the throw leaves the header
                                    // and external id already in place.
                                    string? mena = meny.Where(x => x.RaynetCurrencyId == objednavkaRay.Currency.Id).Select(x => x.KodMeny).FirstOrDefault();
                                    if (mena == null) throw new Exception($"Měna objednávky neexistuje v Heliosu (CurrencyId: {objednavkaRay.Currency.Id}).");

                                    // Errors are collected instead of thrown at once so that
                                    // attachments are still stored after an item failure; at the
                                    // end, all messages are joined into one exception.
                                    var chybyKVyhozeni = new List<string>();
                                    try { 
                                        // The cancellation filter rethrows only when ct itself was
                                        // cancelled; any other OperationCanceledException is
                                        // treated as an ordinary error.
                                        await ZalozPolozkyAsync(objednavkaRay, idAktivity, mena, ct); }
                                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                                    catch (Exception ex) { chybyKVyhozeni.Add("Chyba zpracování položek: " + ex.Message); }

                                    // Attachments are stored only when the configuration enables
                                    // them; a null attachment list is replaced by an empty one,
                                    // which stores nothing.
                                    if (konfiguracePluginu.Objednavky.Import_PrenasetDokumenty)
                                    {
                                        try
                                        {
                                            await StahniPrilohyAsync(objednavkaRay.Attachments ?? new(), idAktivity, ct);
                                        }
                                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                                        catch (Exception ex) { chybyKVyhozeni.Add("Chyba zpracování příloh: " + ex.Message); }
                                    }

                                    // For example, failed items and failed attachments give a
                                    // single message of the form "Chyba zpracování položek: …;
                                    // Chyba zpracování příloh: …", and the item is marked failed.
                                    if (chybyKVyhozeni.Count > 0)
                                        throw new Exception(string.Join("; ", chybyKVyhozeni));
                                }
                            }
                        }
                        else
                            infoPolozky.Zpravy.Add("Tento typ synchronizace není povolen");

                        // Also reached for the skip cases above, so skipped events count as
                        // successes.
                        infoPolozky.Uspech();
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        // The whole event is serialized into the log so a failed event can be
                        // inspected with its original data.
                        infoPolozky.Chyba(ex);
                        _logger.LogError(ex, "Webhook - {Popis} - Chyba zpracování, event: {Event}", _popis, JsonSerializer.Serialize(webhookEvent));
                    }

                    // The item is inserted only after its outcome is known; if this insert throws,
                    // the run-level catch marks the run failed.
                    await _sql.InsertSynchronizaceBehyPolozkyAsync(infoPolozky, ct);

                    //Dokončení běhu
                    infoBehu.NastavStav();
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // Marks the run failed when the licence check, the item insert or NastavStav
                    // throws.
                    infoBehu.NastavStav(SynchronizaceBehy_Stav.Neuspesna);
                    infoBehu.Zpravy.Add(ex.Message);
                    _logger.LogError(ex, "{Popis} - Chyba zpracování běhu webhook", _popis);
                }

                // The run is updated after both success and failure, but not after cancellation,
                // which rethrows past this line.
                await _sql.UpdateSynchronizaceBehyAsync(infoBehu, ct);

                _logger.LogInformation("{Popis} – běh dokončen: {Stav}, úspěšně {Uspesne}, neúspěšně {Neuspesne}", _popis, infoBehu.Stav, infoBehu.PocUspesne, infoBehu.PocNeuspesne);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Catches failures in loading configuration, inserting or updating the run; the
                // error is only logged and never rethrown, so the caller sees a completed task.
                _logger.LogError(ex, "Nemělo by nastat, spadnutí při webhooku: {Event}", JsonSerializer.Serialize(webhookEvent));
            }
        }

        /// <summary>
        /// Works in two passes: first every item with a price-list entry becomes an item plus a
        /// price recalculation, then every item without one becomes a note. A null Items list does
        /// nothing. Each failure is logged and collected. For example, if three priced items are
        /// sent and one fails, and one note also fails, the exception reads "Nezaloženo 2
        /// položek/poznámek: …".
        /// </summary>
        public async Task ZalozPolozkyAsync(RaynetObjednavkaDetail objednavkaRay, int idAktivity, string mena, CancellationToken ct)
        {
            var chyby = new List<string>();

            //Založení itemu
            foreach (var item in objednavkaRay.Items?.Where(x => x.PriceListItem != null) ?? Array.Empty<RaynetObjednavkaDetail.RaynetObjednavkaDetailItem>())
            {
                try
                {
                    // The recalculation runs on the id just returned, so it only happens for an
                    // item that was actually created.
                    int idPolozkyNakladu = await _sql.ZalozPolozkuAsync(item, mena, idAktivity, ct);
                    await _sql.PrepocetCenyPolozkyAsync(idPolozkyNakladu, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "{Popis} - Nepodařilo se založit položku. RaynetObjednavkaId: {RaynetObjednavkaId}, RaynetPolozkaId: {RaynetPolozkaId}, Produkt: {ProduktKod}, IdAktivity: {IdAktivity}",
                        _popis, objednavkaRay.Id, item.Id, item.PriceListItem?.Product.Code, idAktivity);
                    // The full item is logged only at debug level, next to the shorter warning
                    // above.
                    _logger.LogDebug("Data položky {RaynetPolozkaId}: {Data}", item.Id, JsonSerializer.Serialize(item));
                    chyby.Add($"Položka {item.Id} ({item.PriceListItem?.Product.Code}): {ex.Message}");
                }
            }

            //Název poznámky v položkách, u kterých není filtrován produkt
            foreach (var item in objednavkaRay.Items?.Where(x => x.PriceListItem == null) ?? Array.Empty<RaynetObjednavkaDetail.RaynetObjednavkaDetailItem>())
            {
                try
                {
                    await _sql.ZalozPoznamkuAsync(item, idAktivity, mena, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "{Popis} - Nepodařilo se založit poznámku. RaynetObjednavkaId: {RaynetObjednavkaId}, RaynetPolozkaId: {RaynetPolozkaId}, IdAktivity: {IdAktivity}",
                        _popis, objednavkaRay.Id, item.Id, idAktivity);
                    _logger.LogDebug("Data poznámky {RaynetPolozkaId}: {Data}", item.Id, JsonSerializer.Serialize(item));
                    chyby.Add($"Poznámka {item.Id}: {ex.Message}");
                }
            }

            if (chyby.Count > 0)
                throw new Exception($"Nezaloženo {chyby.Count} položek/poznámek: " + string.Join("; ", chyby));
        }

        /// <summary>
        /// Each attachment is tried independently, and failures are gathered into one exception at
        /// the end. A link takes precedence over a file when both are present; an attachment with
        /// neither counts as a failure.
        /// </summary>
        private async Task StahniPrilohyAsync(List<Models.Dokument.Raynet.RaynetAttachment> raynetAttachment, int idAktivity, CancellationToken ct)
        {
            var chyby = new List<string>();

            foreach (var item in raynetAttachment)
            {
                // The name is only for logs and messages: with no file, a null LinkName and Link
                // "x", nazev is "x"; with all three null it is empty.
                string nazev = item.File?.FileName ?? item.LinkName ?? item.Link ?? "";
                try
                {
                    // Links are saved directly under LinkName, or an empty name when LinkName is
                    // null, while files are downloaded by their file id.
                    if (item.Link != null)
                        await _dokumentService.UlozDokumentDoDBAsync(item.LinkName ?? "", item.Link, 0, null,
                            _identVazby, idAktivity, item.Id, ct);
                    else if (item.File != null)
                        await _dokumentService.StahniAUlozDokumentKlasikAsync(item.File.Id, item.Id, _identVazby, idAktivity, ct);
                    else
                        throw new Exception("Nepodporovaný typ attachmentu");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "{Popis} - Nepodařilo se uložit přílohu. RaynetAttachmentId: {RaynetAttachmentId}, Název: {Nazev}, IdAktivity: {IdAktivity}",
                        _popis, item.Id, nazev, idAktivity);
                    _logger.LogDebug("Data přílohy {RaynetAttachmentId}: {Data}", item.Id, JsonSerializer.Serialize(item));
                    chyby.Add($"Příloha {item.Id} ({nazev}): {ex.Message}");
                }
            }

            // For example, two failed attachments give "Neuloženo 2 příloh: …" with both messages
            // joined by "; ".
            if (chyby.Count > 0)
                throw new Exception($"Neuloženo {chyby.Count} příloh: " + string.Join("; ", chyby));
        }

        private async Task<int> ZalozObchodniPripadAsync(RaynetObchodniPripadPut businessCase, CancellationToken ct)
        {
            // Returns the id of the created business case, which ToRaynet needs to attach the
            // sales order to it.
            return await _httpVolani.ApiZalozAsync("Objednávky - Obchodní případ", ApiEntitaRaynet.businessCase, JsonContent.Create(businessCase), ct);
        }

        /// <summary>
        /// Unlike ZpracujWebhook, this method has no outer catch: failures in loading
        /// configuration, inserting the run or the final update reach the caller. jeServis is used
        /// only in the log scope, and oznaceni labels the run.
        /// </summary>
        public async Task OdesliDoRaynetu(bool jeServis, string oznaceni, CancellationToken ct)
        {
            _logger.LogDebug("{Popis} - Začínám odeslání do Raynetu", _popis);
            KonfiguracePluginu konfiguracePluginu = await _sql.NactiKonfiguraciPluginu(ct);

            InfoPrubehBehu infoBehu = new InfoPrubehBehu(oznaceni, konfiguracePluginu.Objednavky.SynchronizovanyPrehled == Objednavky_SynchronizovanyPrehled.DosleObjednavky ? Entita.Objednavka_DosleObj : Entita.Objednavka_ExpPrikazy, SmerSynchronizace.Helios_Raynet);
            infoBehu.Id = await _sql.InsertSynchronizaceBehyAsync(infoBehu, ct);
            using var scopeBehu = _logger.BeginScope("Běh {IdSynchronizaceBehy} ({Oznaceni}, servis: {JeServis})",
                    infoBehu.Id, infoBehu.Oznaceni, jeServis);

            try
            {
                var platnost = _evsalixLicence.StavLicence();
                if (!platnost.JePlatna)
                    throw new InvalidOperationException($"Neplatná licence: {platnost.Zprava}");

                // Local currencies are loaded once per run and reused for every order's currency
                // lookup.
                List<Models.Mena.MenaBase> lMeny = await _menaService.NactiMenyAsync(ct);
                // VytvorKOdeslaniAsync also loads the mapping, so it must run before ToRaynet uses
                // the mapping in the loop.
                List<ObjednavkaBase> lObjednavky = await VytvorKOdeslaniAsync(konfiguracePluginu, ct);

                _logger.LogInformation("{Popis} - Začínám odeslání do Raynetu - Počet k odeslání: {Pocet}", _popis, lObjednavky.Count);
                foreach (var objednavka in lObjednavky)
                {
                    _logger.LogDebug("{Popis} - Zpracovávám záznam {InfoKolik}", _popis, $"{infoBehu.PocetZpracovanych + 1}/{lObjednavky.Count}");

                    // Each order gets its own item record keyed by the order's database id.
                    InfoPrubehPolozkaBehu infoPolozky = new InfoPrubehPolozkaBehu(infoBehu, objednavka.Id, SynchronizaceBehyPolozky_Typ.I);
                    try 
                    {
                        _logger.LogDebug("Insert ID: {Id}", objednavka.Id);

                        //Načtu seznam z RAY meny, kdyby z toho něco bylo nenalezeno
                        List<RaynetCurrency> lMenyRaynet = new List<RaynetCurrency>();
                        int idMeny = await _menaService.ZjistiRaynetIdMenyAsync(objednavka.Mena, lMeny, lMenyRaynet, ct);

                        //Založení obchodního případu a objednávky
                        int idObchodniPripadRaynet = await ZalozObchodniPripadAsync(objednavka.ToBusinessCase(idMeny), ct);
                        var objednavkaHttp = JsonContent.Create(objednavka.ToRaynet(idObchodniPripadRaynet, _mapovaniService));
                        int salesOrderId = await _httpVolani.ApiZalozSPolozkamaAsync(_popis, ApiEntitaRaynet.salesOrder, objednavkaHttp, ct);
                        await UpdateRaynetIdAsync(konfiguracePluginu, salesOrderId, objednavka.Id, ct);
                        await _httpVolani.ApiOdesliExtIdAsync(_popis, ApiEntitaRaynet.salesOrder, salesOrderId, objednavka.Id.ToString(), ct);

                        infoPolozky.Uspech();

                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        infoPolozky.Chyba(ex);
                        _logger.LogError(ex, "{Popis} - Chyba odesílání záznamu", _popis);
                    }

                    // Every order's item is written whether it succeeded or failed, and one
                    // failing order does not stop the rest.
                    await _sql.InsertSynchronizaceBehyPolozkyAsync(infoPolozky, ct);
                }

                //Dokončení běhu
                infoBehu.NastavStav();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Reached when the licence check, currency loading, order loading or an item
                // insert throws; the remaining orders are not processed.
                infoBehu.NastavStav(SynchronizaceBehy_Stav.Neuspesna);
                infoBehu.Zpravy.Add(ex.Message);
                _logger.LogError(ex, "{Popis} - Chyba odesílání vše", _popis);
            }

            // As in the webhook path, the run is closed after success or failure but not after
            // cancellation.
            await _sql.UpdateSynchronizaceBehyAsync(infoBehu, ct);

            _logger.LogInformation("{Popis} – běh dokončen: {Stav}, úspěšně {Uspesne}, neúspěšně {Neuspesne}", _popis, infoBehu.Stav, infoBehu.PocUspesne, infoBehu.PocNeuspesne);
        }

        /// <summary>
        /// Both branches have the same shape. Each loads the mapping for its view, reads headers,
        /// adds user columns from that mapping, then reads all items in one query and attaches them
        /// by IdHlava. For example, items with IdHlava 5, 5 and 7 and headers 5 and 6 give header 5
        /// two items and header 6 an empty list, and the item for 7 is not sent.
        /// </summary>
        private async Task<List<ObjednavkaBase>> VytvorKOdeslaniAsync(KonfiguracePluginu konfiguracePluginu, CancellationToken ct)
        {
            List<ObjednavkaBase> objednavky = new List<ObjednavkaBase>();
            if (konfiguracePluginu.Objednavky.SynchronizovanyPrehled == Objednavky_SynchronizovanyPrehled.DosleObjednavky) //Došlé objednávky
            {
                await _mapovaniService.ZiskejMapovani(Entita.Objednavka_DosleObj, ct);
                objednavky = await _sql.NactiHlavicky_DoslaObjednavkaAsync(ct);
                await _sql.PridejUzivSloupce_DoslaObjednavkaAsync(objednavky, _mapovaniService.DejMapovani(), ct);

                List<PolozkaObjednavkyBase> polozky = await _sql.NactiPolozky_DoslaObjednavkaAsync(ct);
                foreach (var item in objednavky)
                    item.Polozky = polozky.Where(x => x.IdHlava == item.Id).ToList();
            }
            else //Exped. příkazy
            {
                await _mapovaniService.ZiskejMapovani(Entita.Objednavka_ExpPrikazy, ct);
                objednavky = await _sql.NactiHlavicky_ExpedicniPrikazAsync(ct);
                await _sql.PridejUzivSloupce_ExpedicniPrikazAsync(objednavky, _mapovaniService.DejMapovani(), ct);

                List<PolozkaObjednavkyBase> polozky = await _sql.NactiPolozky_ExpedicniPrikazAsync(ct);
                foreach (var item in objednavky)
                    item.Polozky = polozky.Where(x => x.IdHlava == item.Id).ToList();
            }

            return objednavky;
        }

        /// <summary>
        /// Uses the same configuration switch as VytvorKOdeslaniAsync, so the remote id is written
        /// to the same view the order was read from.
        /// </summary>
        private async Task UpdateRaynetIdAsync(KonfiguracePluginu konfiguracePluginu, int salesOrderId, int idObjednavka, CancellationToken ct)
        {
            if (konfiguracePluginu.Objednavky.SynchronizovanyPrehled == Objednavky_SynchronizovanyPrehled.DosleObjednavky) //Došlé objednávky
            {
                await _sql.UpdateRaynetId_DoslaObjednavkaAsync(salesOrderId, idObjednavka, ct);
            }
            else
                await _sql.UpdateRaynetId_ExpedicniPrikazAsync(salesOrderId, idObjednavka, ct);
        }
    }
}
