/*
 * Stock card sync settings: timer start and interval in hours, sync type, flags for syncing goods
 * groups, ranges and logo, the unit type and the product code definition.
 */
namespace Evsalix.RaynetKonektor.Models.Konfigurace;

public class KonfiguraceKmenoveKarty
{
    public DateTime? CasovacPlatnyOd { get; set; }
    
    public decimal CasovacKazdychHod { get; set; }
    
    public TypSynchronizace TypSynchronizace { get; set; }
    
    public bool SynchSkupinyZbozi { get; set; }
    
    public bool SynchSortiment { get; set; }
    
    public KonfigKmenKartyTypMJ TypMJ { get; set; }
    
    public bool SynchLogo { get; set; }
    
    public string? DefiniceProductCode { get; set; }
}
