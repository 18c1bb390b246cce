namespace Evsalix.RaynetKonektor.Models
{
    /// <summary>Směr kopírování dat při synchronizaci entity.</summary>
    public enum SmerSynchronizace
    {
        Helios_Raynet = 0,
        Raynet_Helios = 1
    }
}
