/*
 * Three-valued enum, implicitly numbered 0 to 2 in declared order, starting with AutomatickyVse.
 */
namespace Evsalix.RaynetKonektor.Models.Konfigurace
{
    public enum Objednavky_Export_RozsahSynchronizace
    {
        AutomatickyVse,
        AutomatickyPodleRadyDokladu,
        RucnePodleOznacenychDokladu,
    }
}
