/*
 * Two-valued enum: DosleObjednavky is 0 and ExpedicniPrikazy is 1, by declared order.
 */
namespace Evsalix.RaynetKonektor.Models.Konfigurace
{
    public enum Objednavky_SynchronizovanyPrehled
    {
        DosleObjednavky,
        ExpedicniPrikazy,
    }
}
