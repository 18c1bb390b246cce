/*
 * Minimal relationship body that carries only a company id.
 */
namespace Evsalix.RaynetKonektor.Models.KontaktniOsoba.Raynet;

public class RaynetRelationshipPut
{
    public int Company { get; set; }
}
