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
    /// Ceník v Raynetu (seznam ceníků i detail; detail vrací prvních 1000 položek)
    /// </summary>
    public class RaynetCenik
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("items")]
        public List<RaynetCenikPolozka> Items { get; set; } = new();
    }

    /// <summary>
    /// Položka ceníku v Raynetu
    /// </summary>
    public class RaynetCenikPolozka
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("product")]
        public RaynetCenikPolozkaProdukt Product { get; set; } = new();
    }

    public class RaynetCenikPolozkaProdukt
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }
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
