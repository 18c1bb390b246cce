/*
 * Pushes price lists from Helios to Raynet, one Raynet price list for each currency a Helios price
 * list uses. OdesliDoRaynetu records a run row, checks the licence and loads the main currency,
 * all currencies and the price lists. For every price list and currency it calls
 * OdesliHlavickuAsync to create or update the header and get its Raynet ID. It then upserts the
 * items valid from today in chunks and deletes Raynet items whose products are priced only until
 * yesterday. Each price list gets its own run item row: a failure there is logged and the loop
 * goes on, while cancellation is rethrown.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Cenik;
using Evsalix.RaynetKonektor.Models.Cenik.Raynet;
using Evsalix.RaynetKonektor.Models.Mena;
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Services.Sql;

namespace Evsalix.RaynetKonektor.Services.Entity;

public class CenikService
{
    private readonly ILogger<CenikService> _logger;
    private readonly SqlCenikService _sql;
    private readonly HttpVolaniCenikService _httpVolani;
    private readonly MenaService _menaService;
    private readonly EvsalixLicenceService _evsalixLicence;

    private const string _popis = "Ceník";
    private const ApiEntitaRaynet _apiEntitaRaynet = ApiEntitaRaynet.priceList;
    /// <summary>
    /// Raynet přijme v jednom itemBulkUpsert nejvýše 100 položek
    /// </summary>
    private const int _velikostChunku = 100;
    /// <summary>
    /// Položky bez DPH (null) se posílají bez taxRate, aby zůstala sazba produktu
    /// </summary>
    private static readonly JsonSerializerOptions _jsonBezNull = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public CenikService(
        ILogger<CenikService> logger,
        SqlCenikService sql,
        HttpVolaniCenikService httpVolani,
        MenaService menaService,
        EvsalixLicenceService evsalixLicence)
    {
        _logger = logger;
        _sql = sql;
        _httpVolani = httpVolani;
        _menaService = menaService;
        _evsalixLicence = evsalixLicence;
    }

    public async Task OdesliDoRaynetu(bool jeServis, string oznaceni, CancellationToken ct)
    {
        _logger.LogDebug("{Popis} - Začínám odeslání do Raynetu", _popis);

        InfoPrubehBehu infoBehu = new InfoPrubehBehu(oznaceni, Entita.Cenik, SmerSynchronizace.Helios_Raynet);
        // The run row is inserted before the try block, so the final UpdateSynchronizaceBehyAsync
        // has an Id to update even when the licence check or the loading below throws.
        infoBehu.Id = await _sql.InsertSynchronizaceBehyAsync(infoBehu, ct);
        using var scopeBehu = _logger.BeginScope("Běh {IdSynchronizaceBehy} ({Oznaceni}, servis: {JeServis})", infoBehu.Id, infoBehu.Oznaceni, jeServis);

        try
        {
            var platnost = _evsalixLicence.StavLicence();
            // An invalid licence throws into the outer catch, which marks the whole run Neuspesna
            // and stores the licence message among the run messages.
            if (!platnost.JePlatna)
            {
                throw new InvalidOperationException("Neplatná licence: " + platnost.Zprava);
            }

            string hlavniMena = (await _menaService.NactiHlavniMenuAsync(ct))!;
            List<MenaBase> lMeny = await _menaService.NactiMenyAsync(ct);
            List<RaynetCurrency> lMenyRaynet = new List<RaynetCurrency>(); //načtou se z RAY až při první nenalezené měně
            List<CenikBase> lCeniky = await _sql.NactiCenikyAsync(jeServis, ct);
            _logger.LogInformation("{Popis} - Začínám odeslání do Raynetu - Počet k odeslání: {Pocet}", _popis, lCeniky.Count);

            foreach (var cenik in lCeniky)
            {
                _logger.LogDebug("{Popis} - Zpracovávám záznam {InfoKolik}", _popis, $"{infoBehu.PocetZpracovanych + 1}/{lCeniky.Count}");
                // A price list with a stored Raynet ID is logged as an update (U), otherwise as an
                // insert (I). Only the main-currency price list ever has that ID stored.
                InfoPrubehPolozkaBehu infoPolozky = new InfoPrubehPolozkaBehu(infoBehu, cenik.Id, cenik.RaynetPriceListId.HasValue ? SynchronizaceBehyPolozky_Typ.U : SynchronizaceBehyPolozky_Typ.I);

                try
                {
                    _logger.LogDebug("{Typ} ID: {Id}", infoPolozky.Typ, cenik.Id);
                    // The currency list and the item filters below read PolozkyPodleMenOdDnes and
                    // PolozkyPodleMenDoVcera, so both calls must come first.
                    cenik.RozduplikujPolozkyPodleMenOdDnes(hlavniMena);
                    cenik.RozduplikujPolozkyPodleMenDoVcera(hlavniMena);

                    //Jeden ceník v Raynetu za každou měnu (hlavní vždy, cizí jen s položkami)
                    var meny = cenik.PolozkyPodleMenOdDnes.Concat(cenik.PolozkyPodleMenDoVcera).Select(x => x.Mena).Prepend(hlavniMena).Distinct().ToList();
                    // Example: main currency CZK, items from today in EUR and CZK, items until
                    // yesterday in USD. Concat gives [EUR, CZK, USD], Prepend gives [CZK, EUR,
                    // CZK, USD] and Distinct keeps [CZK, EUR, USD]. The main currency therefore
                    // comes first and is handled even when the price list has no items.
                    foreach (var mena in meny)
                    {
                        int idMeny = await _menaService.ZjistiRaynetIdMenyAsync(mena, lMeny, lMenyRaynet, ct);
                        // The flag tells OdesliHlavickuAsync whether it may use and store the
                        // Raynet ID kept in Helios. Foreign-currency price lists are always found
                        // by their code.
                        int priceListId = await OdesliHlavickuAsync(cenik, mena, mena == hlavniMena, idMeny, ct);

                        var polozkyOdDnes = cenik.PolozkyPodleMenOdDnes.Where(x => x.Mena == mena).ToList();
                        // 250 items are sent as 100, 100 and 50. A currency with no items from
                        // today sends no request.
                        foreach (var chunk in polozkyOdDnes.Chunk(_velikostChunku))
                        {
                            // The anonymous property names product, price and taxRate are used as
                            // the JSON field names. _jsonBezNull drops taxRate for items whose DPH
                            // is null.
                            var content = JsonContent.Create(chunk.Select(x => new { product = x.RaynetProductId, price = x.Cena, taxRate = x.DPH }).ToList(), options: _jsonBezNull);
                            await _httpVolani.ApiOdesliChunkPolozek(_popis, _apiEntitaRaynet, content, priceListId, ct);
                        }

                        //Mažou se jen produkty, které od dneška nemají novou cenu (ta už je výše upsertovaná)
                        var produktyKeSmazani = cenik.PolozkyPodleMenDoVcera
                            .Where(x => x.Mena == mena && !polozkyOdDnes.Any(o => o.RaynetProductId == x.RaynetProductId))
                            .Select(x => x.RaynetProductId).ToHashSet();
                        // The Raynet detail is fetched only when something has to be deleted.
                        // Matching is by product ID, so every Raynet item of such a product is
                        // removed. Example: products {5, 7} until yesterday and {7} from today
                        // give produktyKeSmazani = {5}.
                        if (produktyKeSmazani.Count > 0)
                        {
                            var cenikRaynet = await _httpVolani.ApiStahniByRayIdAsync<RaynetCenik>(_popis, _apiEntitaRaynet, priceListId, ct);
                            foreach (var polozka in cenikRaynet.Items.Where(x => produktyKeSmazani.Contains(x.Product.Id)))
                            {
                                _logger.LogDebug("Mažu položku ceníku RaynetId: {Id}", polozka.Id);
                                await _httpVolani.ApiDeletePolozkuCenikuAsync(_popis, _apiEntitaRaynet, priceListId, polozka.Id, ct);
                            }
                        }
                    }
                    // Reached only after every currency went through. An exception in any currency
                    // skips the remaining currencies of this price list and marks the item failed.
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

                // The item row is written after both success and a handled failure. It is not in a
                // finally block, so a cancellation rethrown above leaves it unwritten.
                await _sql.InsertSynchronizaceBehyPolozkyAsync(infoPolozky, ct);
            }

            // Reached only when the loop finished. Failures that escape the loop set Neuspesna in
            // the catch below instead.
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

        // Runs after success and after a handled failure. Cancellation is rethrown before it, so a
        // cancelled run is not updated here.
        await _sql.UpdateSynchronizaceBehyAsync(infoBehu, ct);
        _logger.LogInformation("{Popis} – běh dokončen: {Stav}, úspěšně {Uspesne}, neúspěšně {Neuspesne}", _popis, infoBehu.Stav, infoBehu.PocUspesne, infoBehu.PocNeuspesne);
    }

    /// <summary>
    /// Založí nebo upraví ceník dané měny v Raynetu a vrátí jeho Raynet ID.
    /// Ceník v hlavní měně má Raynet ID uložené v HeIn; ceník bez známého ID se hledá v Raynetu podle kódu "CenovaUroven - mena".
    /// </summary>
    private async Task<int> OdesliHlavickuAsync(CenikBase cenik, string mena, bool jeHlavniMena, int idMeny, CancellationToken ct)
    {
        CenikUpsertDoRaynetu cenikRaynet = cenik.ToRaynet(idMeny, mena);

        // Foreign-currency price lists never use the stored ID. They always go through the code
        // lookup below.
        int? priceListId = jeHlavniMena ? cenik.RaynetPriceListId : null;
        // The Raynet query runs only when no ID is known yet. It filters with code[EQ] on the
        // header's code and takes the first match. An empty result leaves null, which leads to
        // creating a new price list.
        priceListId ??= (await _httpVolani.ApiStahniAsync<RaynetCenik>(_popis, _apiEntitaRaynet, [new("code[EQ]", cenikRaynet.Code)], ct))
            .Select(x => (int?)x.Id).FirstOrDefault();

        if (priceListId == null)
        {
            priceListId = await _httpVolani.ApiZalozAsync(_popis, _apiEntitaRaynet, JsonContent.Create(cenikRaynet), ct);
        }
        else
        {
            await _httpVolani.ApiUpravAsync(_popis, _apiEntitaRaynet, (int)priceListId, JsonContent.Create(cenikRaynet), ct);
        }

        // Only the main-currency ID goes back to SQL, and only when it differs from the stored
        // one, for example after the price list was first created or found by its code.
        if (jeHlavniMena && cenik.RaynetPriceListId != priceListId)
        {
            await _sql.UpdateRaynetIdAsync((int)priceListId, cenik.Id, ct);
        }

        return (int)priceListId;
    }
}
