/*
 * Explicit values 0 to 3. Note that Raynet_Helios is 2 here but 1 in SmerSynchronizace.
 */
namespace Evsalix.RaynetKonektor.Models
{
    /// <summary>Smer/typ synchronizace entity.</summary>
    public enum TypSynchronizace
    {
        NesynchronizujeSe = 0,
        Helios_Raynet = 1,
        Raynet_Helios = 2,
        Obousmerna = 3
    }
}
