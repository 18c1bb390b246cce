using System.Text.Json.Serialization;

namespace Evsalix.RaynetKonektor.Models.Cenik.Raynet
{
    /// <summary>
    /// Měna v Raynetu
    /// </summary>
    public class RaynetCurrency
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("code02")]
        public string? Code02 { get; set; }
    }

    /// <summary>
    /// Odpověď Raynetu na hromadné odeslání položek ceníku (itemBulkUpsert)
    /// </summary>
    public class RaynetChunkResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("data")]
        public List<RaynetChunkResponseItem> Data { get; set; } = new();
    }

    public class RaynetChunkResponseItem
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("id")]
        public int? Id { get; set; }

        [JsonPropertyName("product")]
        public int? Product { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
