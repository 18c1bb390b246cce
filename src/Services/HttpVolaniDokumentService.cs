/*
 * Downloads a file stored in Raynet in two steps. ApiZiskejMetaInfoAsync fetches the file header
 * by its id. ApiStahniSouborKlasikAsync then builds the file-body URI only from that header's
 * Uuid, AccessToken, InstanceName, FileName and ContentType and returns the body as bytes, so the
 * header call must come first. In either call a non-success status throws
 * InvalidOperationException with the status code, reason phrase and response body.
 */
using Evsalix.RaynetKonektor.Models.Dokument.Raynet;
using Evsalix.RaynetKonektor.Services.HttpVolani;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Evsalix.RaynetKonektor.Services;

public class HttpVolaniDokumentService : HttpVolaniBaseService
{
    public HttpVolaniDokumentService(ILogger<HttpVolaniDokumentService> logger, HttpClient httpClient, SqlHttpVolaniBaseService sql) : base(logger, httpClient, sql)
    {
    }

    public async Task<RaynetFileHeaderMetaInfo> ApiZiskejMetaInfoAsync(string popis, int fileId, CancellationToken ct)
    {
        var popisApi = "získávání meta informace souboru";

        var relativeUri_get_metaInfo = $"fileHeader/{fileId}/";

        using var response = await ProvolejRaynet(HttpMethod.Get, relativeUri_get_metaInfo, null, ct);

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
        }

        var jsonOdpoved = await response.Content.ReadAsStringAsync(ct);
        // A null result from Deserialize, e.g. for a reply of JSON null, becomes an exception, so
        // the method never returns null.
        return JsonSerializer.Deserialize<RaynetFileHeaderMetaInfo>(jsonOdpoved)
                   ?? throw new Exception($"API - {popis} - {popisApi} - Nedeserializovatelná odpověď: {jsonOdpoved}");
    }

    public async Task<byte[]> ApiStahniSouborKlasikAsync(string popis, RaynetFileHeaderMetaInfo metaInfo, CancellationToken ct)
    {
        var popisApi = "stažení souboru klasik";

        // FileName and ContentType are escaped with Uri.EscapeDataString because they go into the
        // query string, where spaces, '&' or '/' would otherwise break it; the path segments are
        // inserted as they are.
        var relativeUri_get_fileBody = $"fileBody/{metaInfo.Uuid}/{metaInfo.AccessToken}/{metaInfo.InstanceName}/" +
            $"?fileName={Uri.EscapeDataString(metaInfo.FileName)}&contentType={Uri.EscapeDataString(metaInfo.ContentType)}";

        using var response = await ProvolejRaynet(HttpMethod.Get, relativeUri_get_fileBody, null, ct);

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
        }

        // The body is returned as raw bytes and is not parsed, whatever its content type.
        return await response.Content.ReadAsByteArrayAsync(ct);
    }
}
