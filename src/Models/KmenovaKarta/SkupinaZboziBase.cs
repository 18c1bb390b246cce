/*
 * Pairs a goods group code and name with its nullable Raynet category id.
 */
namespace Evsalix.RaynetKonektor.Models.KmenovaKarta;

public class SkupinaZboziBase
{
    public int Id { get; set; }
    
    public string? SkupZbo { get; set; }
    
    public string? Nazev { get; set; }

    public int? RaynetCategoryId { get; set; }
}
