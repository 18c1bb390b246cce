/*
 * Two-valued enum: OdpovednaOsobaZOrganizace is 0 and TechnickyUzivatel is 1, by declared order.
 */
namespace Evsalix.RaynetKonektor.Models.Konfigurace
{
    public enum Objednavky_Export_NastaveniVlastnika
    {
        OdpovednaOsobaZOrganizace,
        TechnickyUzivatel,
    }
}
