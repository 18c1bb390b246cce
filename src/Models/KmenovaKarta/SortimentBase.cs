/*
 * Pairs a product range's dotted key and name with its nullable Raynet product line id.
 */
namespace Evsalix.RaynetKonektor.Models.KmenovaKarta;

public class SortimentBase
{
    public int Id { get; set; }
    
    public string? KatAllTecky { get; set; }
    
    public string? Nazev { get; set; }

    public int? RaynetProductLineId { get; set; }
}
