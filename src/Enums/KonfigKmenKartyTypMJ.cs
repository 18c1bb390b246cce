/*
 * Two-member enum: MJEvidence is 0 and MJVystup is 1, by declared order.
 */
namespace Evsalix.RaynetKonektor.Models
{
    public enum KonfigKmenKartyTypMJ
    {
        MJEvidence,
        MJVystup,
    }
}
