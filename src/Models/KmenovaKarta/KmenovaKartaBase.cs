/*
 * Carries the stock card fields that the stock card models share. Id and the UzivSloupce column
 * dictionary, which KmenovaKartaDB uses, come from ZaznamBase. Nullable values may stay unfilled,
 * and the Raynet product, category and product line ids link the card to its Raynet records.
 */
using Evsalix.RaynetKonektor.Services;
using Evsalix.RaynetKonektor.Models.KmenovaKarta.Raynet;

#pragma warning disable CS8602

namespace Evsalix.RaynetKonektor.Models.KmenovaKarta;

public class KmenovaKartaBase : ZaznamBase
{
    public string? Nazev1 { get; set; }
    
    public string? SkupZbo { get; set; }
    
    public string? MJ { get; set; }
    
    public string? Poznamka { get; set; }
    
    public decimal? SazbaDPHAktVystup { get; set; }
    
    public int? IdSortiment { get; set; }
    
    public object? Obrazek { get; set; }
    
    public string? ProductCode { get; set; }
    
    public int? RaynetProductId { get; set; }
    
    public int? RaynetProductCategoryId { get; set; }
    
    public int? RaynetProductLineId { get; set; }
    
    public decimal? CenaStandart { get; set; }
    
    public decimal? CenaNaklad { get; set; }
}
