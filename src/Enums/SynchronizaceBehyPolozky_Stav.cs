/*
 * Two-value state enum: Uspesna is implicitly 0 and Neuspesna is 1.
 */
namespace Evsalix.RaynetKonektor.Models
{
    public enum SynchronizaceBehyPolozky_Stav
    {
        Uspesna,
        Neuspesna,
    }
}
