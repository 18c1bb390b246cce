/*
 * Organization sync settings: timer start, interval in hours, sync type and a customers-only flag.
 */
namespace Evsalix.RaynetKonektor.Models.Konfigurace;

public class KonfiguraceOrganizace
{
    public DateTime? CasovacPlatnyOd { get; set; }
    
    public decimal CasovacKazdychHod { get; set; }
    
    public TypSynchronizace TypSynchronizace { get; set; }
    
    public bool SynchPouzeOdberatele { get; set; }
}
