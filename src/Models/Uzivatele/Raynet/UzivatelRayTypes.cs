using System.Text.Json.Serialization;

namespace Evsalix.RaynetKonektor.Models.Uzivatele.Raynet
{
    /// <summary>
    /// Slouží pro načtení atributů objektu Person z API Raynetu.
    /// </summary>
    public class PersonRay
    {
        /// <summary>
        /// Slouží pro získání ID osoby v Raynetu
        /// </summary>
        [JsonPropertyName("id")]
        public int Id { get; set; }
    }

    /// <summary>
    /// Slouží pro načtení uživatelského účtu z API Raynetu.
    /// </summary>
    public class UzivateleRay
    {
        [JsonPropertyName("username")]
        public string? Username { get; set; }

        /// <summary>
        /// Initialised, so a response without a person object still yields an instance whose Id is
        /// 0 rather than null.
        /// </summary>
        [JsonPropertyName("person")]
        public PersonRay Person { get; set; } = new PersonRay();
    }
}
