/*
 * Declares an enum of four members, implicitly numbered 0 to 3 in declared order.
 */
namespace Evsalix.RaynetKonektor.Models.Cenik
{
    public enum TypCeniku
    {
        Standart,
        Naklad,
        BezPlatnosti,
        HlavickovaPlatnot
    }
}
