/*
 * Creates a sales order together with its items in a single PUT to "salesOrder/createWithItems"
 * and returns the id that Raynet assigns to the order. A non-success HTTP status or a reply whose
 * success field is not "true" throws, after the sent JSON has been handed to
 * LogniPosilanaDataPriNeuspesnemVolaniApi.
 */
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Services.HttpVolani;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;

namespace Evsalix.RaynetKonektor.Services;

public class HttpVolaniObjednavkaService : HttpVolaniBaseService
{
    public HttpVolaniObjednavkaService(ILogger<HttpVolaniObjednavkaService> logger, HttpClient httpClient, SqlHttpVolaniBaseService sql) : base(logger, httpClient, sql)
    {
    }

    public async Task<int> ApiZalozSPolozkamaAsync(string popis, ApiEntitaRaynet apiEntitaRay,  JsonContent jC, CancellationToken ct)
    {
        var relativeUri_put_hlavickaPolozky = "salesOrder/createWithItems";

        var popisApi = "založení s položkama";

        // The order header and its items travel together in jC.
        using var response = await ProvolejRaynet(HttpMethod.Put, relativeUri_put_hlavickaPolozky, jC, ct);

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            await LogniPosilanaDataPriNeuspesnemVolaniApi($"API - {popis} - {popisApi}", jC);
            throw new InvalidOperationException(
                $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
        }

        var jsonOdpoved = await response.Content.ReadAsStringAsync(ct);
        var data = JsonSerializer.Deserialize<RaynetObecnyResponse_s>(jsonOdpoved)
                   ?? throw new Exception($"API - {popis} - {popisApi} - Nedeserializovatelná odpověď: {jsonOdpoved}");

        // Success is read as a string here, so only the exact text "true" passes, and "True" or a
        // missing value count as failure.
        if (data.Success != "true")
        {
            await LogniPosilanaDataPriNeuspesnemVolaniApi($"API - {popis} - {popisApi}", jC);
            throw new InvalidOperationException(
                $"API - {popis} - {popisApi} - vrátilo neúspěšnou odpověď (success != \"true\"). Odpověď: {jsonOdpoved}");
        }

        // The returned id is taken from the Data object of the reply.
        return data.Data.Id;
    }
}
