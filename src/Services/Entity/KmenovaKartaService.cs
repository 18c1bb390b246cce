/*
 * Pushes product records from the local database to a remote API for one synchronisation run and
 * records the outcome in run and item rows. OdesliDoRaynetu is the entry point: it opens a run
 * row, checks the licence, loads the attribute mapping and plugin configuration, then builds the
 * record list through VytvorKOdeslaniAsync. Before the per-record loop it can create missing
 * product categories and product lines, so records carry those remote ids when they are
 * serialised. Each record is then inserted, updated or invalidated remotely, with logo and
 * documents sent after it, and the run row is updated once the loop ends.
 */
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.KmenovaKarta;
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Services.Sql;
using Evsalix.RaynetKonektor.Models.Dokument;
using Microsoft.Extensions.Options;

namespace Evsalix.RaynetKonektor.Services.Entity;

public class KmenovaKartaService
{
    private readonly ILogger<KmenovaKartaService> _logger;
    private readonly SqlKmenovaKartaService _sql;
    private readonly MapovaniUzivAtributuService _mapovaniService;
    private readonly HttpVolaniKmenovaKartaService _httpVolani;
    private readonly GlobalSettings _globalSettings;
    private readonly EvsalixLicenceService _evsalixLicence;

    /// <summary>
    /// These constants tag log messages, run rows and every API call this class makes, so they must
    /// stay consistent with the entity the SQL service reads.
    /// </summary>
    private const Entita _entita = Entita.KmenovaKarta;
    private const string _popis = "Kmenová karta";
    private const Models.Raynet.ApiEntitaRaynet _apiEntitaRaynet = Models.Raynet.ApiEntitaRaynet.product;
    /// <summary>
    /// Passed to UpdateAttachmentIdAsync together with the record id when a sent document's
    /// attachment id is stored.
    /// </summary>
    private const int _identVazby = 8;

    public KmenovaKartaService(
        ILogger<KmenovaKartaService> logger,
        SqlKmenovaKartaService sql,
        MapovaniUzivAtributuService mapovaniService,
        HttpVolaniKmenovaKartaService httpVolani,
        IOptions<GlobalSettings> options,
        EvsalixLicenceService evsalixLicence)
    {
        _logger = logger;
        _sql = sql;
        _mapovaniService = mapovaniService;
        _httpVolani = httpVolani;
        // Options are read once here, so later configuration changes are not seen by this
        // instance.
        _globalSettings = options.Value;
        _evsalixLicence = evsalixLicence;
    }

    public async Task OdesliDoRaynetu(bool jeServis, string oznaceni, CancellationToken ct)
    {
        _logger.LogDebug("{Popis} - Začínám odeslání do Raynetu", _popis);

        InfoPrubehBehu infoBehu = new InfoPrubehBehu(oznaceni, Entita.KmenovaKarta, SmerSynchronizace.Helios_Raynet);
        // The run row is inserted first so its id exists for the log scope, for
        // VytvorKOdeslaniAsync and for every item row written later.
        infoBehu.Id = await _sql.InsertSynchronizaceBehyAsync(infoBehu, ct);
        using var scopeBehu = _logger.BeginScope("Běh {IdSynchronizaceBehy} ({Oznaceni}, servis: {JeServis})", infoBehu.Id, infoBehu.Oznaceni, jeServis);

        try
        {
            // An invalid licence throws into the outer catch below, so the run is still stored,
            // marked Neuspesna, with the licence message added.
            var platnost = _evsalixLicence.StavLicence();
            if (!platnost.JePlatna)
            {
                throw new InvalidOperationException("Neplatná licence: " + platnost.Zprava);
            }

            // Must run before VytvorKOdeslaniAsync, which reads the loaded mapping through
            // DejMapovani.
            await _mapovaniService.ZiskejMapovani(Entita.KmenovaKarta, ct);

            var konfiguracePluginu = await _sql.NactiKonfiguraciPluginu(ct);

            List<KmenovaKartaDB> lKmenoveKarty = await VytvorKOdeslaniAsync(infoBehu.Id, jeServis, konfiguracePluginu.KmenoveKarty.DefiniceProductCode, ct);
            _logger.LogInformation("{Popis} - Začínám odeslání do Raynetu - Počet k odeslání: {Pocet}", _popis, lKmenoveKarty.Count);

            // A failure here only adds a message to the run and is logged; records keep going to
            // the loop, those without a category id still lacking one.
            if (konfiguracePluginu.KmenoveKarty.SynchSkupinyZbozi)
            {
                _logger.LogDebug("Synchronizace Skupiny zboží");
                try
                {
                    await OdesliSkupinyZboziAsync(lKmenoveKarty, ct);
                    _logger.LogDebug("Synchronizace Skupiny zboží - Úspěšné");
                }
                catch (Exception ex)
                {
                    infoBehu.Zpravy.Add("Chyba skupiny zboží: " + ex.Message);
                    _logger.LogError(ex, "Synchronizace Skupiny zboží - Neúspěšné");
                }
            }

            // Same handling as the goods groups: an error is recorded on the run but does not stop
            // the per-record loop.
            if (konfiguracePluginu.KmenoveKarty.SynchSortiment)
            {
                _logger.LogDebug("Synchronizace Sortimentu");
                try
                {
                    await OdesliSortimentAsync(lKmenoveKarty, ct);
                    _logger.LogDebug("Synchronizace Sortimentu - Úspěšné");
                }
                catch (Exception ex)
                {
                    infoBehu.Zpravy.Add("Chyba Sortiment: " + ex.Message);
                    _logger.LogError(ex, "Synchronizace Sortimentu - Neúspěšné");
                }
            }

            foreach (var kmenovaKarta in lKmenoveKarty)
            {
                _logger.LogDebug("{Popis} - Zpracovávám záznam {InfoKolik}", _popis, $"{infoBehu.PocetZpracovanych + 1}/{lKmenoveKarty.Count}");
                // The action is chosen in order: a delete flag gives D, otherwise an existing
                // remote product id gives U, otherwise I. A record with JeDelete set and a remote
                // id is still D.
                InfoPrubehPolozkaBehu infoPolozky = new InfoPrubehPolozkaBehu(infoBehu, kmenovaKarta.Id, kmenovaKarta.JeDelete ? SynchronizaceBehyPolozky_Typ.D : kmenovaKarta.RaynetProductId.HasValue ? SynchronizaceBehyPolozky_Typ.U : SynchronizaceBehyPolozky_Typ.I);

                try
                {
                    switch (infoPolozky.Typ)
                    {
                        case SynchronizaceBehyPolozky_Typ.I:
                        {
                            _logger.LogDebug("Insert ID: {Id}", kmenovaKarta.Id);
                            var content = JsonContent.Create(kmenovaKarta.ToRaynetDTO(_mapovaniService));
                            // The id returned by the create call is saved locally right away,
                            // before logo and documents, so a later failure in this record does
                            // not lose the link to the created product.
                            int productId = await _httpVolani.ApiZalozAsync(_popis, _apiEntitaRaynet, content, ct);
                            await _sql.UpdateRaynetIdAsync(productId, kmenovaKarta.Id, ct);
                            
                            if (konfiguracePluginu.KmenoveKarty.SynchLogo && kmenovaKarta.Obrazek != null)
                            {
                                // A non-null Obrazek that is not a byte array becomes an empty
                                // array and no logo is sent.
                                byte[] logo = kmenovaKarta.Obrazek as byte[] ?? [];
                                if (logo.Length != 0)
                                {
                                    await OdesliLogoAsync(productId, logo, ct);
                                }
                            }
                            
                            if (kmenovaKarta.Dokumenty.Count > 0)
                            {
                                foreach (DokumentBase dokument in kmenovaKarta.Dokumenty)
                                {
                                    await OdesliDokumentAsync(dokument, productId, kmenovaKarta.Id, ct);
                                }
                            }
                            break;
                        }
                        case SynchronizaceBehyPolozky_Typ.U:
                        {
                            _logger.LogDebug("Update ID: {Id}", kmenovaKarta.Id);
                            var content = JsonContent.Create(kmenovaKarta.ToRaynetDTO(_mapovaniService));
                            // Non-null is guaranteed here because U is only chosen when
                            // RaynetProductId.HasValue.
                            int productId = kmenovaKarta.RaynetProductId!.Value;
                            await _httpVolani.ApiUpravAsync(_popis, _apiEntitaRaynet, productId, content, ct);
                            if (konfiguracePluginu.KmenoveKarty.SynchLogo)
                            {
                                // With logo sync on, a null image removes the remote logo; a
                                // non-null but empty image leaves the remote logo untouched.
                                if (kmenovaKarta.Obrazek == null)
                                {
                                    _logger.LogDebug("Mažu logo");
                                    await _httpVolani.ApiSmazLogoAsync(_popis, _apiEntitaRaynet, productId, ct);
                                }
                                else
                                {
                                    byte[] logo = kmenovaKarta.Obrazek as byte[] ?? [];
                                    if (logo.Length != 0)
                                    {
                                        await OdesliLogoAsync(productId, logo, ct);
                                    }
                                }
                            }

                            if (kmenovaKarta.Dokumenty.Count > 0)
                            {
                                foreach (DokumentBase dokument in kmenovaKarta.Dokumenty)
                                {
                                    await OdesliDokumentAsync(dokument, productId, kmenovaKarta.Id, ct);
                                }
                            }

                            // The comma list is trimmed and empty parts dropped, so "12, ,34"
                            // deletes attachments 12 and 34. A part that is not an integer makes
                            // int.Parse throw, and the record is marked failed after its update
                            // and documents were already sent.
                            var lAttachments = (kmenovaKarta.RaynetAttachmentIdsKeSmazani ?? "").Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                            foreach (var idAttachment in lAttachments)
                            {
                                _logger.LogDebug("Mažu dokument RaynetAttachmentId: {Id}", idAttachment);
                                await _httpVolani.SmazPrilohuAsync(_popis, int.Parse(idAttachment), ct);
                            }

                            break;
                        }
                        case SynchronizaceBehyPolozky_Typ.D:
                            _logger.LogDebug("Delete ID: {Id}", kmenovaKarta.Id);
                            // Delete is done by invalidating the product found by the local record
                            // id, not by a remote id, so it works for records that never stored
                            // one.
                            await _httpVolani.ApiZneplatniByIdHeInAsync(_popis, _apiEntitaRaynet, kmenovaKarta.Id, infoPolozky, true, ct);
                            break;
                        default:
                            throw new Exception("Nepodporovaný typ akce, očekává se I, U, D");
                    }
                    infoPolozky.Uspech();
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation skips the item row and the final run update, leaving the run
                    // row as first inserted.
                    throw; // propouštíme dál, ničemu nevadí
                }
                catch (Exception ex)
                {
                    // Any other error is stored on this item only; the loop continues with the
                    // next record.
                    infoPolozky.Chyba(ex);
                    _logger.LogError(ex, "{Popis} - Chyba odesílání záznamu", _popis);
                }

                // Written for every record that was not cancelled, whether it succeeded or failed.
                await _sql.InsertSynchronizaceBehyPolozkyAsync(infoPolozky, ct);
            }

            // Reached only when the loop finished; errors before or outside the loop go to the
            // catch below, which sets Neuspesna instead.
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
    /// Order matters: the base records are read first, then user columns and documents are added to
    /// the same list objects. The plugin's product-code definition is passed through to the SQL
    /// read.
    /// </summary>
    private async Task<List<KmenovaKartaDB>> VytvorKOdeslaniAsync(int idProbihajiciBeh, bool jeServis, string celaDefinicePC, CancellationToken ct)
    {
        List<KmenovaKartaDB> kmenoveKarty = await _sql.NactiZLoguAsync(idProbihajiciBeh, jeServis, celaDefinicePC, _mapovaniService.DejMapovani(), ct);
        await _sql.PridejUzivSloupceAsync(kmenoveKarty, _mapovaniService.DejMapovani(), ct);
        await _sql.PridejDokumentyAsync(kmenoveKarty, ct);
        return kmenoveKarty;
    }
    
    public async Task OdesliSkupinyZboziAsync(List<KmenovaKartaDB> kmenoveKarty, CancellationToken ct)
    {
        // Only records that are not deletes, have a goods group and lack a remote category id are
        // handled; with none, no query or API call is made.
        if (!kmenoveKarty.Where(x => !x.JeDelete && x.RaynetProductCategoryId == null && x.SkupZbo != null).Any()) return;
            
        var skupinyZbozi = await _sql.NactiSkupinyZbozi(kmenoveKarty.Where(x => !x.JeDelete && x.RaynetProductCategoryId == null && x.SkupZbo != null).Select(x => x.SkupZbo ?? "").ToList(), ct );

        foreach (var item in skupinyZbozi)
        {
            // The category name sent is the group code and name joined by a space, e.g. "A01
            // Nářadí".
            var content = JsonContent.Create(new { code01 = item.SkupZbo + " " + item.Nazev });
            int id = await _httpVolani.ApiZalozV2Async("Skupina zboží", Models.Raynet.ApiEntitaRaynet.productCategory, content, ct);
            item.RaynetCategoryId = id;
            // The new category id is persisted per group row, so later runs load records with
            // RaynetProductCategoryId set and skip them.
            await _sql.UpdateProductCategoryId(id, item.Id, ct);
        }

        foreach (var item in kmenoveKarty.Where(x => !x.JeDelete && x.RaynetProductCategoryId == null && x.SkupZbo != null))
        {
            // First() requires the loaded groups to include every code that was passed; a missing
            // code throws InvalidOperationException, caught by the caller. Records sharing a code,
            // e.g. three records with "A", all get the one id created for "A".
            item.RaynetProductCategoryId = skupinyZbozi.Where(x => x.SkupZbo == item.SkupZbo).Select(x=>x.RaynetCategoryId).First();
        }
    }

    public async Task OdesliSortimentAsync(List<KmenovaKartaDB> kmenoveKarty, CancellationToken ct)
    {
        // Same selection rule as goods groups, keyed on IdSortiment and RaynetProductLineId.
        if (!kmenoveKarty.Where(x => !x.JeDelete && x.RaynetProductLineId == null && x.IdSortiment != null).Any()) return;
            
        // The ?? 0 fallback is never used, since the filter already excludes null IdSortiment.
        var sortiment = await _sql.NactiSortiment(kmenoveKarty.Where(x => !x.JeDelete && x.RaynetProductLineId == null && x.IdSortiment != null).Select(x => x.IdSortiment ?? 0).ToList(), ct );

        foreach (var item in sortiment)
        {
            var content = JsonContent.Create(new { code01 = item.KatAllTecky + " " + item.Nazev });
            int id = await _httpVolani.ApiZalozV2Async("Sortiment", Models.Raynet.ApiEntitaRaynet.productLine, content, ct);
            item.RaynetProductLineId = id;
            await _sql.UpdateProductLineId(id, item.Id, ct);
        }

        foreach (var item in kmenoveKarty.Where(x => !x.JeDelete && x.RaynetProductLineId == null && x.IdSortiment != null))
        {
            // Records are matched to sortiment rows by id, not by code, and First() throws if a
            // passed id was not returned.
            item.RaynetProductLineId = sortiment.Where(x => x.Id == item.IdSortiment).Select(x => x.RaynetProductLineId).First();
        }
    }

    public async Task OdesliLogoAsync(int productId, byte[] logo, CancellationToken ct)
    {
        _logger.LogDebug("Odesílám logo");

        // The logo is sent as a multipart part named "file" with a fixed PNG content type and file
        // name, whatever the image bytes hold.
        using var content = new MultipartFormDataContent();
        using var fileContent = new ByteArrayContent(logo);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
        content.Add(fileContent, "file", "logo.png");

        await _httpVolani.ApiOdesliLogoAsync(_popis, Models.Raynet.ApiEntitaRaynet.product, productId, content, ct);
    }

    private async Task OdesliDokumentAsync(DokumentBase dokument, int kmenovaKartaRayId, int idKmenovaKarta, CancellationToken ct)
    {
        _logger.LogDebug("Odesílám dokument ID: {Id}", dokument.Id);
        int attachmentId;

        if (dokument.JmenoACesta.ToLower().StartsWith("www.") ||
            dokument.JmenoACesta.ToLower().StartsWith("https://") ||
            dokument.JmenoACesta.ToLower().StartsWith("http://"))
        {
            var content = JsonContent.Create(new { link = dokument.JmenoACesta, linkName = dokument.Popis });
            attachmentId = await _httpVolani.PridejPrilohuAsync(_popis, Models.Raynet.ApiEntitaRaynet.product, kmenovaKartaRayId, content, ct);
        }
        else
        {
            byte[] fileBytes = [];
            if (dokument.UlozenoDB)
            {
                // A stored document whose content is not a byte array is uploaded as an empty
                // file.
                fileBytes = dokument.Dokument as byte[] ?? [];
            }
            else
            {
                // Files not stored in the database are read from JmenoACesta on the local file
                // system; a missing file throws and fails the whole record.
                fileBytes = await File.ReadAllBytesAsync(dokument.JmenoACesta, ct);
            }

            using var content = new MultipartFormDataContent();
            using var fileContent = new ByteArrayContent(fileBytes);

            // 1. Nejdřív vypočítáme UTF-8 bajty
            string rawFilename = Path.GetFileName(dokument.JmenoACesta);
            // Only the final path segment is sent as the name, so "C:\docs\návod.pdf" becomes
            // "návod.pdf".
            byte[] utf8Bytes = System.Text.Encoding.UTF8.GetBytes(rawFilename); // 'ž' = [0xC5, 0xBE]

            // 2. Konvertujeme bajty na string pomocí Latin1 (1:1 zachování).
            // Každý bajt 0xC5 je v tomto stringu reprezentován jako znak U+00C5 ('Å').
            string utf8ToLatin1String = System.Text.Encoding.Latin1.GetString(utf8Bytes);

            // Add with only a name sets a Content-Disposition header, which must be removed before
            // the hand-built one is added, or the part would carry two.
            content.Add(fileContent, "file");
            // TryAddWithoutValidation keeps the header text exactly as built; e.g. "é" (UTF-8 C3
            // A9) goes in as the two characters "Ã©", one per UTF-8 byte.
            fileContent.Headers.Remove("Content-Disposition");
            // 3. Posíláme jako standardní ASCII hlavičku
            fileContent.Headers.TryAddWithoutValidation("Content-Disposition",
                $"form-data; name=\"file\"; filename=\"{utf8ToLatin1String}\"");

            attachmentId = await _httpVolani.VytvorDokumentAPrilohuAsync(_popis, Models.Raynet.ApiEntitaRaynet.product, kmenovaKartaRayId, content, ct);
        }

        // Links and files both end here, so every sent document has its remote attachment id
        // stored against the document and the owning record.
        await _sql.UpdateAttachmentIdAsync(attachmentId, dokument.Id, _identVazby, idKmenovaKarta, ct);
    }
}
