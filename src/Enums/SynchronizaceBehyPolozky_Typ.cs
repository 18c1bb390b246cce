/*
 * Three single-letter codes I, U and D, implicitly numbered 0, 1 and 2.
 */
namespace Evsalix.RaynetKonektor.Models
{
    public enum SynchronizaceBehyPolozky_Typ
    {
        I,
        U,
        D
    }
}
