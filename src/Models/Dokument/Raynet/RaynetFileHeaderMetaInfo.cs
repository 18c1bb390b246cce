/*
 * Carries the JSON header of a file in Raynet: uuid, name, size, content type, access token and
 * instance name. Every value except FileSize may be null after deserialization.
 */
using System.Text.Json.Serialization;

namespace Evsalix.RaynetKonektor.Models.Dokument.Raynet;

public class RaynetFileHeaderMetaInfo
{
    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }
    
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }
    
    [JsonPropertyName("fileSize")]
    public long FileSize { get; set; }
    
    [JsonPropertyName("contentType")]
    public string? ContentType { get; set; }
    
    [JsonPropertyName("accessToken")]
    public string? AccessToken { get; set; }
    
    [JsonPropertyName("instanceName")]
    public string? InstanceName { get; set; }
}
