/*
 * Three-state enum: Uspesna is 0, Neuspesna is 1 and Probiha is 2, by declared order.
 */
namespace Evsalix.RaynetKonektor.Models
{
    public enum SynchronizaceBehy_Stav
    {
        Uspesna,
        Neuspesna,
        Probiha,
    }
}
