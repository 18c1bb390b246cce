/*
 * Describes the file inside a RaynetAttachment: its id, content type, file name and size as a
 * long, each bound to its JSON key.
 */
using System.Text.Json.Serialization;

namespace Evsalix.RaynetKonektor.Models.Dokument.Raynet;

public class RaynetAttachmentFile
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    
    [JsonPropertyName("contentType")]
    public string? ContentType { get; set; }
    
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }
    
    [JsonPropertyName("size")]
    public long Size { get; set; }
}
