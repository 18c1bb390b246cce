/*
 * Request body for creating or updating a Raynet product, filled by KmenovaKartaDB.ToRaynetDTO.
 * Name, Code and ExtId start as empty strings and CustomFields as an empty dictionary.
 */
namespace Evsalix.RaynetKonektor.Models.KmenovaKarta;

public class KmenovaKartaUpsertDoRaynetu
{
    public string Name { get; set; } = string.Empty;

    public string Unit { get; set; }

    public string Code { get; set; } = string.Empty;
    
    public string? Description { get; set; }

    public decimal? TaxRate { get; set; }

    public int? Category { get; set; }

    public int? ProductLine { get; set; }

    public string ExtId { get; set; } = string.Empty;

    public decimal? Cost { get; set; }

    public decimal? Price { get; set; }

    public Dictionary<string, object> CustomFields { get; set; } = new Dictionary<string, object>();
}
