using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evsalix.RaynetKonektor.Models.Raynet
{
    /// <summary>
    /// The _s suffix marks responses whose success flag arrives as a string such as "true", and _b
    /// those where it is a JSON boolean. Compare the string form, not a bool.
    /// </summary>
    public class RaynetObecnyResponse_s
    {
        [JsonPropertyName("success")]
        public string Success { get; set; } = string.Empty;

        [JsonPropertyName("data")]
        public RaynetObecnyResponseData Data { get; set; } = new RaynetObecnyResponseData();
    }

    public class RaynetObecnyResponseData
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }
    }

    /// <summary>
    /// Raynet vrací data ve formátu { "data": "5589", "success": "true" }
    /// </summary>
    public class RaynetObecnyResponseV2_s
    {
        [JsonPropertyName("data")]
        public int Data { get; set; }

        [JsonPropertyName("success")]
        public string Success { get; set; } = string.Empty;
    }

    /// <summary>
    /// Slouží pro mapování vztahů na asociaci/firmu v Raynetu
    /// - při HTTP get se vztah načítá z objektu Relationship a je potřeba udělat refaktoring <see cref="UpsertVztahyUprava"/>
    /// - při HTTP post/put/delete model umí přímo objekt Relationship s atributem <see cref="RaynetCompanyDetail"/>
    /// </summary>
    public class RaynetRelationshipDetail
    {
        [JsonPropertyName("id")]
        public int? Id { get; set; }
        [JsonPropertyName("company")]
        public RaynetCompanyDetail? Company { get; set; }
        [JsonPropertyName("primary")]
        public bool? Primary { get; set; }
    }

    /// <summary>
    /// Slouží pro předání ID firmy v Raynetu
    /// </summary>
    public class RaynetCompanyDetail
    {
        /// <summary>
        /// Nullable, so an unset ID can be left out instead of being sent as 0.
        /// </summary>
        [JsonPropertyName("id")]
        public int? Id { get; set; }
    }

    public class RaynetObecnyResponse_b
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }
    }

    /// <summary>
    /// Raynet vrací detail záznamu ve formátu { "success": "true", "data": { ... } }
    /// </summary>
    public class RaynetObecnyDetailResponse_s<T>
    {
        [JsonPropertyName("success")]
        public string Success { get; set; } = string.Empty;

        [JsonPropertyName("data")]
        public T? Data { get; set; }
    }

    /// <summary>
    /// Raynet vrací seznam záznamů ve formátu { "success": true, "totalCount": 2, "data": [ ... ] }
    /// </summary>
    public class RaynetObecnyDetailResponse_b<T>
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        /// <summary>
        /// Read alongside Data; the two are separate fields of the response.
        /// </summary>
        [JsonPropertyName("totalCount")]
        public int TotalCount { get; set; }

        [JsonPropertyName("data")]
        public T? Data { get; set; }
    }

    /// <summary>
    /// Slouží pro předání ID vlastníka záznamu v Raynetu
    /// </summary>
    public class RaynetOwner
    {
        /// <summary>
        /// Nullable, so a record without an owner gives null, and ToHelios copies it into
        /// RaynetOwnerId as it is.
        /// </summary>
        [JsonPropertyName("id")]
        public int? Id { get; set; }
    }
}
