/*
 * Uploads or deletes the image of a Raynet record at "{entity}/{id}/image". The two public methods
 * only choose the HTTP method and the description text, and decide whether content is sent. Both
 * then call one private method that sends the request, checks the status code and then the success
 * flag in the JSON reply, and throws on any failure.
 */
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Services.HttpVolani;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Evsalix.RaynetKonektor.Services;

public class HttpVolaniKmenovaKartaService : HttpVolaniBaseService
{
    public HttpVolaniKmenovaKartaService(ILogger<HttpVolaniKmenovaKartaService> logger, HttpClient httpClient, SqlHttpVolaniBaseService sql) : base(logger, httpClient, sql)
    {
    }

    public async Task ApiOdesliLogoAsync(string popis, ApiEntitaRaynet apiEntitaRay, int productId, HttpContent httpContent, CancellationToken ct)
    {
        await ApiOdesliSmazLogoAsync(popis, "odeslání loga", apiEntitaRay, productId, httpContent, HttpMethod.Post, ct);
    }

    public async Task ApiSmazLogoAsync(string popis, ApiEntitaRaynet apiEntitaRay, int productId, CancellationToken ct)
    {
        await ApiOdesliSmazLogoAsync(popis, "smazání loga", apiEntitaRay, productId, null, HttpMethod.Delete, ct);
    }

    /// <summary>
    /// Upload and delete share this method, so their checks and error messages stay the same;
    /// httpContent is null for delete.
    /// </summary>
    private async Task ApiOdesliSmazLogoAsync(string popis, string popisApi, ApiEntitaRaynet apiEntitaRay, int productId, HttpContent httpContent, HttpMethod httpMethod, CancellationToken ct)
    {

        // E.g. productId 7 gives a path ending in "/7/image", with no trailing slash.
        var relativeUri_logo = $"{apiEntitaRay}/{productId}/image";

        using var response = await ProvolejRaynet(httpMethod, relativeUri_logo, httpContent, ct);

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
        }

        var jsonOdpoved = await response.Content.ReadAsStringAsync(ct);
        // Even with a success status, the reply must be JSON that deserializes to
        // RaynetObecnyResponse_b; invalid JSON makes JsonSerializer throw JsonException.
        var data = JsonSerializer.Deserialize<RaynetObecnyResponse_b>(jsonOdpoved)
                   ?? throw new Exception($"API - {popis} - {popisApi} - Nedeserializovatelná odpověď: {jsonOdpoved}");

        if (!data.Success)
        {
            throw new InvalidOperationException(
                $"API - {popis} - {popisApi} - vrátilo neúspěšnou odpověď (success != true). Odpověď: {jsonOdpoved}");
        }
    }
}
