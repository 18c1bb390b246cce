/*
 * API user, key and instance name plus a default owner id, each of which may be null.
 */
namespace Evsalix.RaynetKonektor.Models.Konfigurace;

public class KonfiguraceZakladniUdaje
{
    public string? ApiUzivatel { get; set; }
    
    public string? ApiKlic { get; set; }
    
    public string? ApiNazevInstance { get; set; }
    
    public int? VychoziOwnerId { get; set; }
}
