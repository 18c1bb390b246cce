/*
 * Shapes a company read from Raynet JSON and turns it into an OrganizaceBase record. ToHelios
 * turns Raynet's state, role, row access and person flag into numeric codes, copies the name,
 * registration and tax numbers and the owner id, and maps custom fields through the mapping
 * service. Fields without a match are dropped, and a missing customFields key gives an empty
 * dictionary.
 */
using Evsalix.RaynetKonektor.Controllers;
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Services;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evsalix.RaynetKonektor.Models.Organizace.Raynet
{
    public sealed class RaynetOrganizaceDetail : RaynetZaznamBase
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// The serializer matches this name only against a top-level key spelled exactly
        /// "rowInfo.rowAccess".
        /// </summary>
        [JsonPropertyName("rowInfo.rowAccess")]
        public string RowAccess { get; set; }

        [JsonPropertyName("rating")]
        public string Rating { get; set; }

        [JsonPropertyName("state")]
        public string State { get; set; }

        [JsonPropertyName("role")]
        public string Role { get; set; }

        /// <summary>
        /// Starts as an empty object, so a missing owner key leaves Owner.Id at its default.
        /// </summary>
        [JsonPropertyName("owner")]
        public RaynetOwner Owner { get; set; } = new RaynetOwner();

        [JsonPropertyName("regNumber")]
        public string RegNumber { get; set; }

        [JsonPropertyName("taxNumber")]
        public string TaxNumber { get; set; }

        [JsonPropertyName("person")]
        public bool Person { get; set; }

        [JsonPropertyName("customFields")]
        public Dictionary<string, JsonElement> CustomFields { get; set; }

        [JsonPropertyName("extIds")]
        public List<string> ExtIds { get; set; }

        /// <summary>
        /// Stav is 2 for row access "INVALID" and null otherwise. State "B_ACTUAL" maps to 0,
        /// "A_POTENTIAL" to 1 and "C_DEFERRED" to 2, while null or any other state maps to 3. Role
        /// null or "A_SUBSCRIBER" maps to 0, "B_PARTNER" to 1 and "C_SUPPLIER" to 2, with any other
        /// role mapping to 3. A person gives PravniForma 1, anything else 0.
        /// </summary>
        public OrganizaceBase ToHelios(MapovaniUzivAtributuService mapovaniService)
        {
            return new OrganizaceBase()
            {
                RaynetCompanyId = Id,
                Nazev = Name,
                Stav = RowAccess == "INVALID" ? 2 : null,
                RaynetState = State == null ? 3 : State == "B_ACTUAL" ? 0 : State == "A_POTENTIAL" ? 1 : State == "C_DEFERRED" ? 2 : 3,
                RaynetRating = Rating,
                ICO = RegNumber,
                DIC = TaxNumber,
                RaynetOwnerId = Owner.Id,
                UzivSloupce = CustomFields?
                    .Select(x => mapovaniService.NajdiHeInEkvivalent(x.Key, PrevedJsonElement(x.Value)))
                    .Where(x => x != null)
                    .Select(x => x.Value)
                    .ToDictionary() ?? [],
                PravniForma = Person ? 1 : 0,
                RaynetRole = Role == null ? 0 : Role == "A_SUBSCRIBER" ? 0 : Role == "B_PARTNER" ? 1 : Role == "C_SUPPLIER" ? 2 : 3
            };
        }

    }
}
