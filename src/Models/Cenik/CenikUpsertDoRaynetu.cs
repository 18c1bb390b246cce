/*
 * Holds a price list header (name, code, currency id and validity) for upserting to the external
 * system.
 */
namespace Evsalix.RaynetKonektor.Models.Cenik
{
    public class CenikUpsertDoRaynetu
    {
        public string Name { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public int Currency { get; set; }
        public DateOnly ValidFrom { get; set; }
        /// <summary>
        /// Null leaves the price list without an end date.
        /// </summary>
        public DateOnly? ValidTill { get; set; }
    }
}
