/*
 * Wraps two price-list item calls to the Raynet REST API, both sent through the base class's
 * ProvolejRaynet: a bulk upsert of a chunk of items and the deletion of one item. Each method
 * builds a relative URI and sends the request. Any failure becomes an exception whose message
 * joins the caller's popis with a fixed description of the call, so callers see either success or
 * a thrown error. The upsert checks for failure at three levels: the HTTP status, the success flag
 * of the whole response and the success flag of each item.
 */
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Models.Cenik.Raynet;
using Evsalix.RaynetKonektor.Services.HttpVolani;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;

namespace Evsalix.RaynetKonektor.Services;

public class HttpVolaniCenikService : HttpVolaniBaseService
{
    public HttpVolaniCenikService(ILogger<HttpVolaniCenikService> logger, HttpClient httpClient, SqlHttpVolaniBaseService sql) : base(logger, httpClient, sql)
    {
    }

    public async Task ApiOdesliChunkPolozek(string popis, ApiEntitaRaynet apiEntitaRay, JsonContent jC, int priceListId, CancellationToken ct)
    {
        var popisApi = "odesílání chunku položek";

        // The path starts with the entity's string form and then the price list id, e.g.
        // priceListId 42 gives a path ending in "/42/itemBulkUpsert/".
        var relativeUri_post_chunk_upsert = $"{apiEntitaRay}/{priceListId}/itemBulkUpsert/";

        using var response = await ProvolejRaynet(HttpMethod.Post, relativeUri_post_chunk_upsert, jC, ct);

        if (!response.IsSuccessStatusCode)
        {
            // The error body is read first, and the sent JSON is then passed to
            // LogniPosilanaDataPriNeuspesnemVolaniApi, so both are handled before the exception is
            // thrown.
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            await LogniPosilanaDataPriNeuspesnemVolaniApi($"API - {popis} - {popisApi}", jC);
            throw new InvalidOperationException(
                $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
        }

        var jsonOdpoved = await response.Content.ReadAsStringAsync(ct);
        var data = JsonSerializer.Deserialize<RaynetChunkResponse>(jsonOdpoved)
                   ?? throw new Exception($"API - {popis} - {popisApi} - Nedeserializovatelná odpověď: {jsonOdpoved}");

        // Success is compared with true, so both false and a missing value count as failure.
        if (data.Success != true)
        {
            await LogniPosilanaDataPriNeuspesnemVolaniApi($"API - {popis} - {popisApi}", jC);
            throw new InvalidOperationException(
                $"API - {popis} - {popisApi} - vrátilo neúspěšnou odpověď (success != true). Odpověď: {jsonOdpoved}");
        }
        
        // i když success=true, nějaká položka mohla selhat
        if (data.Data.Any(x => !x.Success))
        {
            // Only the failed items go into the message, and items that succeeded are left out; on
            // this path the sent JSON is not passed to LogniPosilanaDataPriNeuspesnemVolaniApi.
            var chyby = JsonSerializer.Serialize(data.Data.Where(x => !x.Success));
            throw new InvalidOperationException(
               $"API - {popis} - {popisApi} - chybové položky. Odpověď: {chyby}");
        }
    }


    public async Task ApiDeletePolozkuCenikuAsync(string popis, ApiEntitaRaynet apiEntitaRay, int priceListId, int priceListItemId, CancellationToken ct)
    {
        var relativeUri_delete_polozkaCeniku = $"priceList/{priceListId}/item/{priceListItemId}/";

        var popisApi = "smazání položky ceníku";

        // No body is sent and the reply content is only read when the status is not a success.
        using var response = await ProvolejRaynet(HttpMethod.Delete, relativeUri_delete_polozkaCeniku, null, ct);

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
        }
    }
}
