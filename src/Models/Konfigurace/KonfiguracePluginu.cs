/*
 * Groups all configuration sections as public fields. None is initialized here, so each stays null
 * until it is assigned.
 */
namespace Evsalix.RaynetKonektor.Models.Konfigurace;

public class KonfiguracePluginu
{
    public KonfiguraceZakladniUdaje ZakladniUdaje;

    public KonfiguraceOrganizace Organizace;
    
    public KonfiguraceKontaktniOsoby KontaktniOsoby;
    
    public KonfiguraceKmenoveKarty KmenoveKarty;
    
    public KonfiguraceObjednavky Objednavky;
    
    public KonfiguraceCeniky Ceniky;
}
