/*
 * Holds the fields of an organisation for an upsert to Raynet: name, external ID, state, rating,
 * registration and tax numbers, owner ID, person flag, role and a string-keyed dictionary of
 * custom fields.
 */
namespace Evsalix.RaynetKonektor.Models.Organizace
{
    public class OrganizaceUpsertDoRaynetu
    {
        public string Name { get; set; } = string.Empty;
        public string ExtId { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string Rating { get; set; } = string.Empty;
        public string? RegNumber { get; set; }
        public string? TaxNumber { get; set; }
        public int Owner { get; set; }
        public bool Person { get; set; }
        public string Role { get; set; } = string.Empty;
        public Dictionary<string, object> CustomFields { get; set; } = new Dictionary<string, object>();
    }
}
