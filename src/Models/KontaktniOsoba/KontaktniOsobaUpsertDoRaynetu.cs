/*
 * Payload for creating or updating a contact in Raynet, built by KontaktniOsobaDB.ToRaynetDTO.
 */
using System.Text.Json.Serialization;

namespace Evsalix.RaynetKonektor.Models.KontaktniOsoba
{
    public class KontaktniOsobaUpsertDoRaynetu
    {
        public int Owner { get; set; }
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public RaynetContactInfo ContactInfo { get; set; } = new RaynetContactInfo();
        public Dictionary<string, object> CustomFields { get; set; } = new Dictionary<string, object>();
        public string ExtId { get; set; } = string.Empty;
    }

    public class RaynetContactInfo
    {
        /// <summary>
        /// Only email and tel1 get explicit lowercase JSON names; the other properties use the
        /// serializer's default naming.
        /// </summary>
        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("tel1")]
        public string? Tel1 { get; set; }
    }
}
