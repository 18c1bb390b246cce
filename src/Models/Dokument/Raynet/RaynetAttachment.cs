/*
 * Holds one Raynet attachment as read from or written to JSON. Each property maps to the key named
 * in its attribute, and File nests the stored file's details.
 */
using System.Text.Json.Serialization;

namespace Evsalix.RaynetKonektor.Models.Dokument.Raynet;

public class RaynetAttachment
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    
    [JsonPropertyName("link")]
    public string? Link { get; set; }
    
    [JsonPropertyName("linkName")]
    public string? LinkName { get; set; }
    
    [JsonPropertyName("file")]
    public RaynetAttachmentFile? File { get; set; }
    
    [JsonPropertyName("folder")]
    public object? Folder { get; set; }
    
    [JsonPropertyName("folderId")]
    public int? FolderId { get; set; }
}
