using System.Text.Json.Serialization;
using Evsalix.RaynetKonektor.Models.Dokument.Raynet;
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Services;

namespace Evsalix.RaynetKonektor.Models.KmenovaKarta.Raynet;

/// <summary>
/// Class that represents a detailed information about a specific kmenova karta in Raynet API
/// </summary>
public sealed class RaynetKmenovaKartaDetail : RaynetZaznamBase
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    
    /// <summary>
    /// Null when the JSON has no attachments key; check before iterating.
    /// </summary>
    [JsonPropertyName("attachments")]
    public List<RaynetAttachment>? Attachments { get; set; }
    
    #region Zpracování Raynet dat -> Helios
    
    /// <summary>
    /// Method for castings Detail Raynetu to DTO f KmenoveKarty in Helios model
    /// </summary>
    /// <returns>Konvert, do kterého lze objekt z Raynet API převézt</returns>
    public KmenovaKartaBase ToHelios(MapovaniUzivAtributuService mapovaniService)
    {
        // Always throws: product cards are only exported, so callers must not convert them back to
        // Helios.
        throw new NotImplementedException("Kmenové karty pouze exportujeme.");
    }
    
    #endregion Zpracování Raynet dat -> Helios
}
