/*
 * Two plain data objects for Raynet attachments: a link with its display name, and a stored file
 * described by its size, name, uuid and content type.
 */
using System.Text.Json.Serialization;

namespace Evsalix.RaynetKonektor.Models.Raynet
{
    public class RaynetAttachment_Link
    {
        public string Link { get; set; } = string.Empty;
        public string LinkName { get; set; } = string.Empty;
    }
    public class RaynetAttachment_File
    {
        /// <summary>
        /// Fixed camelCase JSON names apply only to the file object; the link object uses whatever
        /// names the serializer options produce.
        /// </summary>
        [JsonPropertyName("fileSize")]
        public long FileSize { get; set; }
        [JsonPropertyName("fileName")]
        public string FileName { get; set; } = string.Empty;
        [JsonPropertyName("uuid")]
        public string Uuid { get; set; } = string.Empty;
        [JsonPropertyName("contentType")]
        public string ContentType { get; set; } = string.Empty;
    }
}
