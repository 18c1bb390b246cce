/*
 * Resolves currency codes to Raynet currency IDs by combining a local SQL store (HeIn) with Raynet
 * API calls. ZjistiRaynetIdMenyAsync checks caller-supplied lists first, then Raynet's currency
 * list, and creates the currency in Raynet only as a last resort. An ID matched in Raynet or newly
 * created is written back to SQL. Both lists passed in are modified, so callers can reuse them
 * across calls.
 */
using Evsalix.RaynetKonektor.Models.Cenik;
using Evsalix.RaynetKonektor.Models.Cenik.Raynet;
using Evsalix.RaynetKonektor.Models.Mena;
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Services.Sql;

namespace Evsalix.RaynetKonektor.Services.Entity;

public class MenaService
{
    private readonly ILogger<MenaService> _logger;
    private readonly SqlMenaService _sql;
    private readonly HttpVolaniCenikService _httpVolani;

    private const string _popis = "Měna";
    private const ApiEntitaRaynet _apiEntitaRaynet = ApiEntitaRaynet.currency;

    public MenaService(
        ILogger<MenaService> logger,
        SqlMenaService sql,
        HttpVolaniCenikService httpVolani)
    {
        _logger = logger;
        _sql = sql;
        _httpVolani = httpVolani;
    }

    public async Task<MenaBase> ZalozMenuRaynetAsync(string mena, CancellationToken ct)
    {
        // The local record supplies the currency name, so without it no Raynet currency can be
        // created and the call throws.
        MenaDB? menaNaRaynet = await _sql.NactiMenuAsync(mena, ct);
        if (menaNaRaynet == null)
        {
            throw new Exception("Měna v HeIn nenalezena: " + mena);
        }

        var menaNew = new
        {
            code02 = mena,
            symbol = mena,
            code01 = menaNaRaynet.Nazev
        };

        // The code is sent as both code02 and symbol. The returned ID is stored locally at once so
        // later lookups find it.
        int currencyId = await _httpVolani.ApiZalozV2Async(_popis, ApiEntitaRaynet.currency, JsonContent.Create(menaNew), ct);

        await _sql.UpdateRaynetIdAsync(currencyId, mena, ct);

        return new MenaBase()
        {
            KodMeny = mena,
            RaynetCurrencyId = currencyId
        };
    }

    public async Task<List<RaynetCurrency>> NactiMenyRaynetAsync(CancellationToken ct)
    {
        // An empty parameter list downloads currencies with no filter.
        return await _httpVolani.ApiStahniAsync<RaynetCurrency>(_popis, ApiEntitaRaynet.currency, new List<KeyValuePair<string, string>>(), ct);
    }

    public async Task<List<MenaBase>> NactiMenyAsync(CancellationToken ct)
    {
        return await _sql.NactiMenyAsync(ct);
    }

    public async Task<string?> NactiHlavniMenuAsync(CancellationToken ct)
    {
        return await _sql.NactiHlavniMenuAsync(ct);
    }

    public async Task UpdateRaynetIdAsync(int currencyId, string mena, CancellationToken ct)
    {
        await _sql.UpdateRaynetIdAsync(currencyId, mena, ct);
    }

    /// <summary>
    /// Raynet ID měny: z HeIn, jinak podle kódu z Raynetu (a uloží se do HeIn), jinak se v Raynetu založí
    /// </summary>
    public async Task<int> ZjistiRaynetIdMenyAsync(string mena, List<MenaBase> lMeny, List<RaynetCurrency> lMenyRaynet, CancellationToken ct)
    {
        int? idMeny = lMeny.Where(x => x.KodMeny == mena).Select(x => x.RaynetCurrencyId).FirstOrDefault();
        if (idMeny == null)
        {
            // The Raynet list is downloaded only when first needed and kept in the caller's list.
            // If Raynet returns no currencies, it is fetched again on every call.
            if (lMenyRaynet.Count == 0)
                lMenyRaynet.AddRange(await NactiMenyRaynetAsync(ct));

            // Casting to int? makes a missing code give null rather than 0.
            int? idMenyRaynet = lMenyRaynet.Where(x => x.Code02 == mena).Select(x => (int?)x.Id).FirstOrDefault();
            MenaBase menaBase;
            if (idMenyRaynet != null)
            {
                await UpdateRaynetIdAsync((int)idMenyRaynet, mena, ct);
                menaBase = new MenaBase { KodMeny = mena, RaynetCurrencyId = (int)idMenyRaynet };
            }
            else
                menaBase = await ZalozMenuRaynetAsync(mena, ct);

            // Adding the result to the caller's list lets the next call for this code skip Raynet.
            lMeny.Add(menaBase);
            idMeny = menaBase.RaynetCurrencyId;
        }

        return (int)idMeny!;
    }
}
