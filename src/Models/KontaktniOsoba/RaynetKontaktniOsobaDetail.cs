/*
 * Deserializes a Raynet person detail and turns it into a KontaktniOsobaBase. ToHelios copies the
 * names, email, first phone and owner id, joins the linked company ids and maps custom fields back
 * through MapovaniUzivAtributuService. It also recovers the local id from the external ids and
 * picks the primary company.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Services;

namespace Evsalix.RaynetKonektor.Models.KontaktniOsoba;

/// <summary>
/// Class that represents a detailed information about a specific kontaktni osoba in Raynet API
/// </summary>
public class RaynetKontaktniOsobaDetail : RaynetZaznamBase
{
    #region JSON

    [JsonPropertyName("id")]
    public int Id { get; set; }
    
    [JsonPropertyName("firstName")]
    public string FirstName { get; set; } = string.Empty;
    
    [JsonPropertyName("lastName")]
    public string LastName { get; set; } = string.Empty;
    
    [JsonPropertyName("owner")]
    public RaynetOwner Owner { get; set; } = new RaynetOwner();
    
    [JsonPropertyName("contactInfo")]
    public RaynetContactInfo? ContactInfo { get; set; }
    
    [JsonPropertyName("relationships")]
    public List<RaynetRelationshipDetail>? Relationships { get; set; }
    
    [JsonPropertyName("customFields")]
    public Dictionary<string, JsonElement>? CustomFields { get; set; }
    
    [JsonPropertyName("extIds")]
    public List<string>? ExtIds { get; set; }
    
    #endregion
    
    #region Zpracování Raynet dat -> Helios
    
    /// <summary>
    /// Method for castings Detail Raynetu to DTO f KontaktniOsobaBase in Helios model
    /// </summary>
    /// <returns>Konvert, do kterého lze objekt z Raynet API převézt</returns>
    public KontaktniOsobaBase ToHelios(MapovaniUzivAtributuService mapovaniService)
    {
        KontaktniOsobaBase kontaktniOsoba = new KontaktniOsobaBase();
        kontaktniOsoba.Jmeno = FirstName;
        kontaktniOsoba.Prijmeni = LastName;
        kontaktniOsoba.SpojeniEmail = ContactInfo?.Email;
        kontaktniOsoba.SpojeniMobil = ContactInfo?.Tel1;
        kontaktniOsoba.RaynetOwnerId = Owner.Id;
        // Relationships whose company has no id are dropped and the rest are joined with commas,
        // so ids 12 and 40 give "12,40". A missing list gives an empty string.
        kontaktniOsoba.RaynetCompanyIds_s = Relationships == null ? string.Empty : 
            string.Join(',', Relationships.Where(x => x.Company?.Id != null).Select(x => x.Company!.Id!.Value));
        // Entries that the mapper returns as null are skipped, and a missing CustomFields gives an
        // empty dictionary. Two Raynet fields that map to the same key make ToDictionary throw.
        kontaktniOsoba.UzivSloupce = CustomFields?
            .Select(x => mapovaniService.NajdiHeInEkvivalent(
                sloupecRaynet: x.Key, 
                hodnotaRaynet: PrevedJsonElement(x.Value)))
            .Where(x => x != null)
            .ToDictionary(x => x!.Value.Key, x => x!.Value.Value) 
                                                       ?? new Dictionary<string, object?>();
        kontaktniOsoba.RaynetPersonId = Id;
        // Takes the first extId that starts with "HeIn:" and parses the text after the first
        // colon, so "HeIn:57" gives 57. No such entry, or no list at all, gives 0. A non-numeric
        // suffix makes Convert.ToInt32 throw.
        kontaktniOsoba.Id = ExtIds?.Where(x => x.StartsWith("HeIn:"))
                                .Select(x => Convert.ToInt32(x.Substring(x.IndexOf(':') + 1)))
                                .FirstOrDefault() ?? 0;
        // The company id of the first relationship marked Primary. It is null when none is
        // primary, when the list is missing, or when that relationship has no company.
        kontaktniOsoba.RaynetPrimaryRelationshipCompanyId = Relationships?.Where(x => x.Primary == true)
                                                                          .Select(x => x.Company?.Id)
                                                                          .FirstOrDefault();
        return kontaktniOsoba;
    }
    
    #endregion Zpracování Raynet dat -> Helios
}
