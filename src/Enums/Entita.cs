/*
 * Enum whose members count up from the explicit zero on Uzivatele, so Cenik is 7.
 */
namespace Evsalix.RaynetKonektor.Models
{
    public enum Entita
    {
        Uzivatele = 0,
        Organizace,
        KontaktniOsoba,
        KmenovaKarta,
        Objednavka_Aktivity,
        Objednavka_DosleObj,
        Objednavka_ExpPrikazy,
        Cenik,
    }
}
