/*
 * Licence validity result: a flag plus a message that defaults to empty.
 */
namespace Evsalix.RaynetKonektor.Models.EvsalixLicence;

public class PlatnostLicence
{
    public bool JePlatna { get; set; }
    
    public string Zprava { get; set; } = string.Empty;
}
