/*
 * Contact person sync settings: optional timer start, interval in hours and sync type.
 */
namespace Evsalix.RaynetKonektor.Models.Konfigurace;

public class KonfiguraceKontaktniOsoby
{
    public DateTime? CasovacPlatnyOd { get; set; }
    
    public decimal CasovacKazdychHod { get; set; }
    
    public TypSynchronizace TypSynchronizace { get; set; }
}
