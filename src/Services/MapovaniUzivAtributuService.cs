/*
 * Translates values between Helios columns and Raynet fields using a mapping table loaded once
 * through SqlMapovaniUzivAtributuService. ZiskejMapovani must run first, or each lookup method
 * throws. Each mapping row links a Helios column to a Raynet field and may hold a list of
 * "heliosValue=raynetValue" entries, while a row with an empty list passes values through
 * unchanged. Lookups ignore case: the Helios value is matched as the prefix before '=' and the
 * Raynet value as the suffix after it.
 */
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.Extensions.Logging;

namespace Evsalix.RaynetKonektor.Services;

public class MapovaniUzivAtributuService
{
    public sealed class MapovaniUzivAtributuDB
    {
        public string? MapovaniPrevodu { get; set; }
        public string SystemovyHelios { get; set; } = string.Empty;
        public string SystemovyRaynet { get; set; } = string.Empty;
        public string DatTypHelios { get; set; } = string.Empty;
    }

    /// <summary>
    /// MapovaniPrevodu holds entries of the form "heliosValue=raynetValue"; an empty list marks a
    /// column whose values are copied without conversion.
    /// </summary>
    public sealed class MapovaniUzivAtributu
    {
        public string SystemovyHelios { get; set; } = string.Empty;
        public string DatTypHelios { get; set; } = string.Empty;
        public string SystemovyRaynet { get; set; } = string.Empty;
        public List<string> MapovaniPrevodu { get; set; } = new();
    }

    private readonly ILogger<MapovaniUzivAtributuService> _logger;
    private readonly SqlMapovaniUzivAtributuService _sql;
    private bool _jeNamapovano = false;
    private List<MapovaniUzivAtributu> _mapovani = new();

    public MapovaniUzivAtributuService(SqlMapovaniUzivAtributuService sql, ILogger<MapovaniUzivAtributuService> logger)
    {
        _logger = logger;
        _sql = sql;
    }

    public async Task ZiskejMapovani(Entita entita, CancellationToken ct)
    {
        // Once the mapping is loaded, later calls return at once whatever entita they pass, so the
        // instance keeps the mapping of the first entity it loaded.
        if (_jeNamapovano) return;

        _mapovani = await _sql.NactiMapovaniAtributu(entita, ct);

        _jeNamapovano = true;
    }

    public string ZkusNajitRayEkvivalent(string sloupecHelios, string hodnotaHelios)
    {
        if(!_jeNamapovano) throw new Exception("Nejprve je potřeba získat mapování");

        hodnotaHelios ??= "NULL";

        // E.g. hodnotaHelios "A" gives "a=", which matches the entry "A=Aktivni" and yields
        // "Aktivni", the text after the first '='.
        var start = (hodnotaHelios + '=').ToLower();

        // Returns null when the column has no row with a conversion list, or when none of the
        // first such row's entries matches.
        return _mapovani
            .Where(m => m.SystemovyHelios == sloupecHelios && m.MapovaniPrevodu.Count > 0)
            .Select(m => m.MapovaniPrevodu.Where(mp => mp.ToLower().StartsWith(start)).Select(mp => mp.Substring(mp.IndexOf('=') + 1)).FirstOrDefault())
            .FirstOrDefault();
    }

    public KeyValuePair<string, object> NajdiRayEkvivalent(string sloupecHelios, object hodnotaHelios)
    {
        if (!_jeNamapovano) throw new Exception("Nejprve je potřeba získat mapování");

        // A null value is looked up as the text "NULL", so an entry starting "NULL=" can map it.
        var start = ((hodnotaHelios ?? "NULL").ToString() + '=').ToLower();

        // A row with a conversion list always wins, even when none of its entries matches, and the
        // result then pairs the Raynet field with a null value. The pass-through row is used only
        // when no such row exists, and First throws InvalidOperationException if the column has no
        // row at all.
        var mapovani = _mapovani
            .Where(m => m.SystemovyHelios == sloupecHelios && m.MapovaniPrevodu.Count > 0)
            .Select(m => {
                var prevedena_hodnota = m.MapovaniPrevodu.Where(mp => mp.ToLower().StartsWith(start)).Select(mp => mp.Substring(mp.IndexOf('=') + 1)).FirstOrDefault();

                return (KeyValuePair<string, object>?)new KeyValuePair<string, object>(m.SystemovyRaynet, prevedena_hodnota);
            })
            .FirstOrDefault() ?? _mapovani
            .Where(m => m.SystemovyHelios == sloupecHelios && m.MapovaniPrevodu.Count == 0)
            .Select(m => new KeyValuePair<string, object>(m.SystemovyRaynet, hodnotaHelios))
            .First();

        return mapovani;
    }

    public KeyValuePair<string, object>? NajdiHeInEkvivalent(string sloupecRaynet, object hodnotaRaynet)
    {
        if (!_jeNamapovano) throw new Exception("Nejprve je potřeba získat mapování");

        // E.g. hodnotaRaynet "Aktivni" gives "=aktivni", so the entry "A=Aktivni" matches and the
        // Helios value returned is "A", the text before the first '='.
        var konec = ( "=" + (hodnotaRaynet ?? "NULL")).ToLower();

        KeyValuePair<string, object>? mapovaniMatch = _mapovani
            .Where(m => m.SystemovyRaynet == sloupecRaynet && m.MapovaniPrevodu.Count > 0)
            .Select(m =>
            {
                var prevedena_hodnota = m.MapovaniPrevodu.Where(mp => mp.ToLower().EndsWith(konec)).Select(mp => mp.Substring(0, mp.IndexOf('='))).FirstOrDefault();

                // Only the first row with a conversion list is tried; if none of its entries
                // matches, the result is null and the pass-through rows below get their turn.
                return prevedena_hodnota == null ? null : (KeyValuePair<string, object>?)new KeyValuePair<string, object>(m.SystemovyHelios, prevedena_hodnota);
            })
            .FirstOrDefault();

        if (mapovaniMatch?.Key == null)
        {
            mapovaniMatch = _mapovani
                .Where(m => m.SystemovyRaynet == sloupecRaynet && m.MapovaniPrevodu.Count == 0)
                .Select(m => new KeyValuePair<string, object>(m.SystemovyHelios, hodnotaRaynet))
                .FirstOrDefault();
        }

        // Returns null instead of throwing when nothing maps, unlike NajdiRayEkvivalent.
        if(mapovaniMatch?.Key == null)
        {
            return null;
        }


        return mapovaniMatch.Value;
    }



    public List<MapovaniUzivAtributu> DejMapovani()
    {
        if (!_jeNamapovano) throw new Exception("Nejprve je potřeba získat mapování");

        // ToList gives the caller a new list, so adding or removing items does not change the
        // cached mapping, though the mapping objects themselves are shared.
        return _mapovani.ToList();
    }
}
