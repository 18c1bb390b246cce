/*
 * Price list sync settings: timer start, interval in hours, sync type and an as-soon-as-possible
 * flag.
 */
namespace Evsalix.RaynetKonektor.Models.Konfigurace;

public class KonfiguraceCeniky
{
    public DateTime? CasovacPlatnyOd { get; set; }
    
    public decimal CasovacKazdychHod { get; set; }
    
    public TypSynchronizace TypSynchronizace { get; set; }
    
    public bool SynchPriNejblizsiPrilezitosti { get; set; }
}
