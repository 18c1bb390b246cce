/*
 * Wraps calls to the Raynet REST API. Each public method builds a relative path from an
 * ApiEntitaRaynet value and sends it through ProvolejRaynet. ProvolejRaynet prepends the base URL
 * and adds Basic authentication and an instance-name header, using plugin configuration that the
 * SQL service loads on first use and that is then kept in _apiNastaveni. Each method turns a
 * non-success HTTP status into an InvalidOperationException carrying the status and body, then
 * deserializes the JSON envelope and throws again when its success flag is not true. Create,
 * update and attachment calls also log the sent payload before throwing. Listing pages through
 * results, invalidation by external id first looks up the internal id, and document upload chains
 * a file upload with attaching the returned file record.
 */
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Konfigurace;
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Evsalix.RaynetKonektor.Services.HttpVolani
{
    /// <summary>
    /// Credentials are cached in a field, so one instance sends every request with the credentials
    /// read on its first call.
    /// </summary>
    public class HttpVolaniBaseService
    {
        private readonly ILogger<HttpVolaniBaseService> _logger;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Source of the plugin configuration that NactiRayApiNastaveni reads.
        /// </summary>
        private readonly SqlHttpVolaniBaseService _sql;

        /// <summary>
        /// Every relative path is concatenated directly onto this base, so the paths built below
        /// start without a slash.
        /// </summary>
        private const string ZakladURL = "https://app.raynet.cz/api/v2/";

        /// <summary>
        /// Stays null until the first ProvolejRaynet call loads it. After that it is reused for
        /// every request from this instance, so configuration changes made later are not seen by
        /// this instance.
        /// </summary>
        private RayApiSettings? _apiNastaveni;

        public HttpVolaniBaseService(
            ILogger<HttpVolaniBaseService> logger,
            HttpClient httpClient,
            SqlHttpVolaniBaseService sql)
        {
            _logger = logger;
            _httpClient = httpClient;
            _sql = sql;
        }

        /// <summary>
        /// Every request passes through here. The caller owns the returned response and must
        /// dispose it. The request message is disposed once SendAsync completes, and the content
        /// passed in is disposed with it, so it should not be read again afterwards; the logging
        /// helper works from jC.Value instead. httpContent is null for GET, DELETE and the
        /// invalid/valid POSTs.
        /// </summary>
        public async Task<HttpResponseMessage> ProvolejRaynet(
            HttpMethod httpMethod,
            string specUrl,
            HttpContent? httpContent,
            CancellationToken ct)
        {
            // Plain concatenation, so a specUrl that starts with "/" would put a double slash
            // after the base path.
            string plnaUrl = HttpVolaniBaseService.ZakladURL + specUrl;

            using HttpRequestMessage httpRequest = new(httpMethod, plnaUrl)
            {
                Content = httpContent
            };

            // Credentials are loaded before the headers below are built from them.
            if (_apiNastaveni == null)
            {
                await NactiRayApiNastaveni(ct);
            }

            // The Basic scheme expects base64 of "user:key" in UTF-8. For example, user "a" and
            // key "b" give "a:b" and the header value "YTpi".
            string userPass = Convert.ToBase64String(
                Encoding.UTF8.GetBytes($"{_apiNastaveni?.UzivJmeno}:{_apiNastaveni?.ApiKlic}"));
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic", userPass);

            // Added to every request alongside the credentials, with its value taken from the
            // configured instance name.
            httpRequest.Headers.Add("X-Instance-Name", _apiNastaveni?.NazevInstance);

            // ct also aborts the send, and the response is returned undisposed.
            return await _httpClient.SendAsync(httpRequest, ct);
        }

        /// <summary>
        /// Copies the three API values from the configuration's basic data into _apiNastaveni. It
        /// runs on any request made while _apiNastaveni is still null.
        /// </summary>
        private async Task NactiRayApiNastaveni(CancellationToken ct)
        {
            KonfiguracePluginu konfiguracePluginu = await _sql.NactiKonfiguraciPluginu(ct);

            _apiNastaveni = new RayApiSettings
            {
                UzivJmeno = konfiguracePluginu.ZakladniUdaje.ApiUzivatel,
                ApiKlic = konfiguracePluginu.ZakladniUdaje.ApiKlic,
                NazevInstance = konfiguracePluginu.ZakladniUdaje.ApiNazevInstance
            };
        }

        /// <summary>
        /// Updates record rayId by POSTing jC to {entity}/{rayId}/. Failure is caught at two
        /// stages: a non-success HTTP status, or a 2xx response whose envelope has Success other
        /// than the string "true". Both stages log the payload and throw InvalidOperationException.
        /// A body that deserializes to null throws a plain Exception, and malformed JSON lets the
        /// serializer's own exception through.
        /// </summary>
        public async Task ApiUpravAsync(
            string popis,
            ApiEntitaRaynet apiEntitaRay,
            int rayId,
            JsonContent jC,
            CancellationToken ct)
        {
            // The entity value's string form is the first path segment; for example, id 15 gives
            // "<entity>/15/".
            string specUrl = $"{apiEntitaRay}/{rayId}/";
            string popisApi = "upravení";

            using HttpResponseMessage response = await ProvolejRaynet(HttpMethod.Post, specUrl, jC, ct);

            if (!response.IsSuccessStatusCode)
            {
                // The body is read before logging so the exception message can carry the server's
                // error text.
                string errorBody = await response.Content.ReadAsStringAsync(ct);
                await LogniPosilanaDataPriNeuspesnemVolaniApi("API - " + popis + " - " + popisApi, jC);

                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
            }

            string jsonOdpoved = await response.Content.ReadAsStringAsync(ct);

            RaynetObecnyResponse_s odpoved =
                JsonSerializer.Deserialize<RaynetObecnyResponse_s>(jsonOdpoved)
                ?? throw new Exception($"API - {popis} - {popisApi} - Nedeserializovatelná odpověď: {jsonOdpoved}");

            // Success is compared as a string here, whereas the listing envelope in ApiStahniAsync
            // uses a bool.
            if (odpoved.Success != "true")
            {
                await LogniPosilanaDataPriNeuspesnemVolaniApi("API - " + popis + " - " + popisApi, jC);

                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - vrátilo neúspěšnou odpověď (success != \"true\"). Odpověď: {jsonOdpoved}");
            }
        }

        /// <summary>
        /// Creates a record with PUT to {entity}/ and returns the id from the Data object of the
        /// envelope. Error handling and payload logging match ApiUpravAsync.
        /// </summary>
        public async Task<int> ApiZalozAsync(
            string popis,
            ApiEntitaRaynet apiEntitaRay,
            JsonContent jC,
            CancellationToken ct)
        {
            string specUrl = $"{apiEntitaRay}/";
            string popisApi = "založení";

            using HttpResponseMessage response = await ProvolejRaynet(HttpMethod.Put, specUrl, jC, ct);

            if (!response.IsSuccessStatusCode)
            {
                string errorBody = await response.Content.ReadAsStringAsync(ct);
                await LogniPosilanaDataPriNeuspesnemVolaniApi("API - " + popis + " - " + popisApi, jC);

                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
            }

            string jsonOdpoved = await response.Content.ReadAsStringAsync(ct);

            RaynetObecnyResponse_s odpoved =
                JsonSerializer.Deserialize<RaynetObecnyResponse_s>(jsonOdpoved)
                ?? throw new Exception($"API - {popis} - {popisApi} - Nedeserializovatelná odpověď: {jsonOdpoved}");

            if (odpoved.Success != "true")
            {
                await LogniPosilanaDataPriNeuspesnemVolaniApi("API - " + popis + " - " + popisApi, jC);

                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - vrátilo neúspěšnou odpověď (success != \"true\"). Odpověď: {jsonOdpoved}");
            }

            return odpoved.Data.Id;
        }

        /// <summary>
        /// Same creation call as ApiZalozAsync, but reads the body as RaynetObecnyResponseV2_s,
        /// whose Data is the integer itself rather than an object holding an Id. Pick the variant
        /// that matches the entity's response shape.
        /// </summary>
        public async Task<int> ApiZalozV2Async(
            string popis,
            ApiEntitaRaynet apiEntitaRay,
            JsonContent jC,
            CancellationToken ct)
        {
            string specUrl = $"{apiEntitaRay}/";
            string popisApi = "založení v2";

            using HttpResponseMessage response = await ProvolejRaynet(HttpMethod.Put, specUrl, jC, ct);

            if (!response.IsSuccessStatusCode)
            {
                string errorBody = await response.Content.ReadAsStringAsync(ct);
                await LogniPosilanaDataPriNeuspesnemVolaniApi("API - " + popis + " - " + popisApi, jC);

                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
            }

            string jsonOdpoved = await response.Content.ReadAsStringAsync(ct);

            RaynetObecnyResponseV2_s odpoved =
                JsonSerializer.Deserialize<RaynetObecnyResponseV2_s>(jsonOdpoved)
                ?? throw new Exception($"API - {popis} - {popisApi} - Nedeserializovatelná odpověď: {jsonOdpoved}");

            if (odpoved.Success != "true")
            {
                await LogniPosilanaDataPriNeuspesnemVolaniApi("API - " + popis + " - " + popisApi, jC);

                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - vrátilo neúspěšnou odpověď (success != \"true\"). Odpověď: {jsonOdpoved}");
            }

            return odpoved.Data;
        }

        /// <summary>
        /// Invalidates a record known only by its external id. A GET on {entity}/ext/HeIn:{idHeIn}/
        /// resolves the internal id, then ApiZneplatniByRayIdAsync invalidates it. With
        /// notFoundJeOK, a 404 from either step ends quietly and adds a note to prubehPolozkaBehu
        /// when one is given; without it, a 404 throws like any other failure. Nothing is logged
        /// before throwing here.
        /// </summary>
        public async Task ApiZneplatniByIdHeInAsync(
            string popis,
            ApiEntitaRaynet apiEntitaRay,
            int idHeIn,
            InfoPrubehPolozkaBehu? prubehPolozkaBehu,
            bool notFoundJeOK,
            CancellationToken ct)
        {
            // The value 0 only survives on paths that return or throw, so the second call always
            // gets the looked-up id.
            int rayId = 0;

            // The HeIn: prefix matches the extId written by ApiOdesliExtIdAsync; for example,
            // idHeIn 42 gives "<entity>/ext/HeIn:42/".
            string specUrl = $"{apiEntitaRay}/ext/HeIn:{idHeIn}/";
            string popisApi = "zneplatnění podle IdHeIn";

            // The using block disposes the lookup response before the invalidation request is
            // sent.
            using (HttpResponseMessage response = await ProvolejRaynet(HttpMethod.Get, specUrl, null, ct))
            {
                // Tested before the general status check, since a 404 would otherwise throw there.
                if (notFoundJeOK && response.StatusCode == HttpStatusCode.NotFound)
                {
                    if (prubehPolozkaBehu != null)
                        prubehPolozkaBehu.Zpravy.Add($"Záznam s ExtId {idHeIn} již v Raynetu neexistuje");
                    return;
                }

                if (!response.IsSuccessStatusCode)
                {
                    string errorBody = await response.Content.ReadAsStringAsync(ct);
                    throw new InvalidOperationException(
                        $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
                }

                string jsonOdpoved = await response.Content.ReadAsStringAsync(ct);

                RaynetObecnyResponse_s odpoved =
                    JsonSerializer.Deserialize<RaynetObecnyResponse_s>(jsonOdpoved)
                    ?? throw new Exception($"API - {popis} - {popisApi} - Nedeserializovatelná odpověď: {jsonOdpoved}");

                if (odpoved.Success == "true")
                {
                    rayId = odpoved.Data.Id;
                }
                else
                {
                    throw new InvalidOperationException(
                        $"API - {popis} - {popisApi} - vrátilo neúspěšnou odpověď (success != \"true\"). Odpověď: {jsonOdpoved}");
                }
            }

            await ApiZneplatniByRayIdAsync(popis, apiEntitaRay, rayId, prubehPolozkaBehu, notFoundJeOK, ct);
        }

        /// <summary>
        /// Marks record rayId invalid with a bodiless POST to {entity}/{rayId}/invalid. Only the
        /// HTTP status is checked; on success the body is not parsed.
        /// </summary>
        public async Task ApiZneplatniByRayIdAsync(
            string popis,
            ApiEntitaRaynet apiEntitaRay,
            int rayId,
            InfoPrubehPolozkaBehu? prubehPolozkaBehu,
            bool notFoundJeOK,
            CancellationToken ct)
        {
            string specUrl = $"{apiEntitaRay}/{rayId}/invalid";
            string popisApi = "zneplatnění podle RayId";

            using (HttpResponseMessage response = await ProvolejRaynet(HttpMethod.Post, specUrl, null, ct))
            {
                if (!response.IsSuccessStatusCode)
                {
                    if (notFoundJeOK && response.StatusCode == HttpStatusCode.NotFound)
                    {
                        if (prubehPolozkaBehu != null)
                            prubehPolozkaBehu.Zpravy.Add($"Záznam s ID {rayId} již v Raynetu neexistuje");
                        return;
                    }

                    string errorBody = await response.Content.ReadAsStringAsync(ct);
                    throw new InvalidOperationException(
                        $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
                }
            }
        }

        /// <summary>
        /// Counterpart of ApiZneplatniByRayIdAsync that posts to .../valid. There is no not-found
        /// tolerance, so any non-2xx status throws.
        /// </summary>
        public async Task ApiObnoveniPlatnostiByRayIdAsync(
            string popis,
            ApiEntitaRaynet apiEntitaRay,
            int rayId,
            CancellationToken ct)
        {
            string specUrl = $"{apiEntitaRay}/{rayId}/valid";
            string popisApi = "obnovení platnosti podle RayId";

            using (HttpResponseMessage response = await ProvolejRaynet(HttpMethod.Post, specUrl, null, ct))
            {
                if (!response.IsSuccessStatusCode)
                {
                    string errorBody = await response.Content.ReadAsStringAsync(ct);
                    throw new InvalidOperationException(
                        $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
                }
            }
        }

        /// <summary>
        /// Fetches one record with GET {entity}/{rayId}/ and returns the envelope's Data as T. A
        /// successful envelope with null Data is treated as an error, so the result is not null.
        /// </summary>
        public async Task<T> ApiStahniByRayIdAsync<T>(
            string popis,
            ApiEntitaRaynet apiEntitaRay,
            int rayId,
            CancellationToken ct)
        {
            string specUrl = $"{apiEntitaRay}/{rayId}/";
            string popisApi = "stažení podle RayId";

            using HttpResponseMessage response = await ProvolejRaynet(HttpMethod.Get, specUrl, null, ct);

            if (!response.IsSuccessStatusCode)
            {
                string errorBody = await response.Content.ReadAsStringAsync(ct);
                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
            }

            string jsonOdpoved = await response.Content.ReadAsStringAsync(ct);

            RaynetObecnyDetailResponse_s<T> odpoved =
                JsonSerializer.Deserialize<RaynetObecnyDetailResponse_s<T>>(jsonOdpoved)
                ?? throw new Exception($"API - {popis} - {popisApi} - Nedeserializovatelná odpověď: {jsonOdpoved}");

            if (odpoved.Success == "true")
            {
                if (odpoved.Data == null)
                {
                    throw new Exception($"API - {popis} - {popisApi} - prázdná data odpovědi: {jsonOdpoved}");
                }

                return odpoved.Data;
            }
            else
            {
                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - vrátilo neúspěšnou odpověď (success != \"true\"). Odpověď: {jsonOdpoved}");
            }
        }

        /// <summary>
        /// Deletes with HTTP DELETE on {entity}/{rayId}/. Unlike SmazPrilohuAsync, a 404 here
        /// throws.
        /// </summary>
        public async Task ApiDeleteByRayIdAsync(
            string popis,
            ApiEntitaRaynet apiEntitaRay,
            int rayId,
            CancellationToken ct)
        {
            string specUrl = $"{apiEntitaRay}/{rayId}/";
            string popisApi = "smazání podle RayId";

            using (HttpResponseMessage response = await ProvolejRaynet(HttpMethod.Delete, specUrl, null, ct))
            {
                if (!response.IsSuccessStatusCode)
                {
                    string errorBody = await response.Content.ReadAsStringAsync(ct);
                    throw new InvalidOperationException(
                        $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
                }
            }
        }

        /// <summary>
        /// Like ApiStahniByRayIdAsync, but addressed by external id under ext/HeIn:. The class
        /// constraint on T lets a 404 map to null when ignorovatNotFound is set. A found record
        /// with null Data still throws.
        /// </summary>
        public async Task<T?> ApiStahniByExtIdAsync<T>(
            string popis,
            ApiEntitaRaynet apiEntitaRay,
            string extId,
            bool ignorovatNotFound,
            CancellationToken ct)
            where T : class
        {
            string specUrl = $"{apiEntitaRay}/ext/HeIn:{extId}/";
            string popisApi = "stažení podle ExtId";

            using HttpResponseMessage response = await ProvolejRaynet(HttpMethod.Get, specUrl, null, ct);

            if (!response.IsSuccessStatusCode)
            {
                if (ignorovatNotFound && response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }

                string errorBody = await response.Content.ReadAsStringAsync(ct);
                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
            }

            string jsonOdpoved = await response.Content.ReadAsStringAsync(ct);

            RaynetObecnyDetailResponse_s<T> odpoved =
                JsonSerializer.Deserialize<RaynetObecnyDetailResponse_s<T>>(jsonOdpoved)
                ?? throw new Exception($"API - {popis} - {popisApi} - Nedeserializovatelná odpověď: {jsonOdpoved}");

            if (odpoved.Success == "true")
            {
                if (odpoved.Data == null)
                {
                    throw new Exception($"API - {popis} - {popisApi} - prázdná data odpovědi: {jsonOdpoved}");
                }

                return odpoved.Data;
            }
            else
            {
                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - vrátilo neúspěšnou odpověď (success != \"true\"). Odpověď: {jsonOdpoved}");
            }
        }

        /// <summary>
        /// Downloads all records of an entity page by page, 1000 per request, collecting them in
        /// result. The extra query parameters are appended to every page request. The loop stops
        /// when a page is empty or the collected count reaches the envelope's TotalCount.
        /// </summary>
        public async Task<List<T>> ApiStahniAsync<T>(
            string popis,
            ApiEntitaRaynet apiEntitaRay,
            List<KeyValuePair<string, string>> queryParametry,
            CancellationToken ct)
        {
            string specUrl = $"{apiEntitaRay}/";

            int offset = 0;
            int limit = 1000;
            List<T> result = [];

            bool maDalsi = false;

            // Each pair becomes "&key=value" with only the value escaped, so keys must already be
            // URL-safe. For example, ("name", "A B") gives "&name=A%20B".
            string queryParams = "";
            foreach (var queryParametr in queryParametry)
            {
                queryParams = queryParams + "&" + queryParametr.Key + "=" + Uri.EscapeDataString(queryParametr.Value);
            }

            do
            {
                string popisApi = $"stažení vše {offset}-{limit}";

                // offset and limit come first so that each extra parameter can start with "&". For
                // example, the second page is "<entity>/?offset=1000&limit=1000" followed by
                // queryParams.
                string plneSpecUrl = specUrl + $"?offset={offset}&limit={limit}" + queryParams;

                using (HttpResponseMessage response = await ProvolejRaynet(HttpMethod.Get, plneSpecUrl, null, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorBody = await response.Content.ReadAsStringAsync(ct);
                        throw new InvalidOperationException(
                            $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
                    }

                    string jsonOdpoved = await response.Content.ReadAsStringAsync(ct);

                    RaynetObecnyDetailResponse_b<List<T>> odpoved =
                        JsonSerializer.Deserialize<RaynetObecnyDetailResponse_b<List<T>>>(jsonOdpoved)
                        ?? throw new Exception($"API - {popis} - {popisApi} - Nedeserializovatelná odpověď: {jsonOdpoved}");

                    List<T> data = new();
                    // Success is a bool in this envelope type, unlike the string compare used
                    // elsewhere.
                    if (odpoved.Success)
                    {
                        if (odpoved.Data == null)
                        {
                            throw new Exception($"API - {popis} - {popisApi} - prázdná data odpovědi: {jsonOdpoved}");
                        }
                        data = odpoved.Data;
                        result.AddRange(data);
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            $"API - {popis} - {popisApi} - vrátilo neúspěšnou odpověď (success != true). Odpověď: {jsonOdpoved}");
                    }

                    // Worked case: TotalCount 2500 gives pages at offsets 0, 1000 and 2000. After
                    // the third page, result holds 2500, which is not above TotalCount, so the
                    // loop ends after three requests. The data.Count > 0 test stops the loop if
                    // the server returns an empty page while TotalCount still claims more.
                    maDalsi = data.Count > 0 && odpoved.TotalCount > result.Count;
                    offset += limit;
                }
            }
            while (maDalsi);

            return result;
        }

        /// <summary>
        /// Sets the external id of an existing record via PUT to {entity}/{rayId}/extId/ with body
        /// {"extId":"HeIn:&lt;idHeIn&gt;"}, the same form the ext/HeIn: lookups search for.
        /// Failures are thrown without logging the payload.
        /// </summary>
        public async Task ApiOdesliExtIdAsync(string popis, ApiEntitaRaynet apiEntitaRay, int rayId, string idHeIn, CancellationToken ct)
        {
            string specUrl = $"{apiEntitaRay}/{rayId}/extId/";
            string popisApi = "Odesílání extId";

            // The HeIn: prefix must stay in step with the ext/HeIn: paths used by the lookups
            // above.
            JsonContent jC = JsonContent.Create(new { extId = "HeIn:" + idHeIn });
            using HttpResponseMessage response = await ProvolejRaynet(HttpMethod.Put, specUrl, jC, ct);

            if (!response.IsSuccessStatusCode)
            {
                string errorBody = await response.Content.ReadAsStringAsync(ct);
                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
            }

            string jsonOdpoved = await response.Content.ReadAsStringAsync(ct);

            RaynetObecnyResponse_s odpoved =
                JsonSerializer.Deserialize<RaynetObecnyResponse_s>(jsonOdpoved)
                ?? throw new Exception($"API - {popis} - {popisApi} - Nedeserializovatelná odpověď: {jsonOdpoved}");

            if (odpoved.Success != "true")
            {
                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - vrátilo neúspěšnou odpověď (success != \"true\"). Odpověď: {jsonOdpoved}");
            }
        }

        /// <summary>
        /// Two-step attachment: uploads the multipart content to fileUpload, then passes the
        /// returned file record to PridejPrilohuAsync for record rayId and returns that call's
        /// integer result.
        /// </summary>
        public async Task<int> VytvorDokumentAPrilohuAsync(
            string popis,
            ApiEntitaRaynet apiEntitaRay,
            int rayId,
            MultipartFormDataContent content,
            CancellationToken ct)
        {
            RaynetAttachment_File uploadDat = await VytvorDokumentAsync(popis, content, ct);

            // The file record from the upload is serialized as the JSON body of the attach call.
            return await PridejPrilohuAsync(popis, apiEntitaRay, rayId, JsonContent.Create(uploadDat), ct);
        }

        /// <summary>
        /// Posts the multipart content to fileUpload and deserializes the body directly into
        /// RaynetAttachment_File. There is no success envelope to check, only the HTTP status.
        /// </summary>
        private async Task<RaynetAttachment_File> VytvorDokumentAsync(string popis, MultipartFormDataContent content, CancellationToken ct)
        {
            string popisApi = "vytváření dokumentu";
            string specUrl = "fileUpload";

            using HttpResponseMessage response = await ProvolejRaynet(HttpMethod.Post, specUrl, content, ct);

            if (!response.IsSuccessStatusCode)
            {
                string errorBody = await response.Content.ReadAsStringAsync(ct);
                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
            }

            string jsonOdpoved = await response.Content.ReadAsStringAsync(ct);

            return JsonSerializer.Deserialize<RaynetAttachment_File>(jsonOdpoved)
                ?? throw new Exception($"API - {popis} - {popisApi} - Nedeserializovatelná odpověď: {jsonOdpoved}");
        }

        /// <summary>
        /// PUTs jC to attachment/{entity}/{rayId}/ and returns the envelope's integer Data. Like
        /// the create methods, it logs the payload on either kind of failure.
        /// </summary>
        public async Task<int> PridejPrilohuAsync(
            string popis,
            ApiEntitaRaynet apiEntitaRay,
            int rayId,
            JsonContent jC,
            CancellationToken ct)
        {
            string popisApi = "přidání přílohy";

            string specUrl = $"attachment/{apiEntitaRay}/{rayId}/";

            using HttpResponseMessage response = await ProvolejRaynet(HttpMethod.Put, specUrl, jC, ct);

            if (!response.IsSuccessStatusCode)
            {
                string errorBody = await response.Content.ReadAsStringAsync(ct);
                await LogniPosilanaDataPriNeuspesnemVolaniApi("API - " + popis + " - " + popisApi, jC);

                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
            }

            string jsonOdpoved = await response.Content.ReadAsStringAsync(ct);

            RaynetObecnyResponseV2_s odpoved =
                JsonSerializer.Deserialize<RaynetObecnyResponseV2_s>(jsonOdpoved)
                ?? throw new Exception($"API - {popis} - {popisApi} - Nedeserializovatelná odpověď: {jsonOdpoved}");

            if (odpoved.Success != "true")
            {
                await LogniPosilanaDataPriNeuspesnemVolaniApi("API - " + popis + " - " + popisApi, jC);

                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - vrátilo neúspěšnou odpověď (success != \"true\"). Odpověď: {jsonOdpoved}");
            }

            return odpoved.Data;
        }

        /// <summary>
        /// Deletes attachment rayId with HTTP DELETE on attachment/{rayId}/.
        /// </summary>
        public async Task SmazPrilohuAsync(string popis, int rayId, CancellationToken ct)
        {
            string popisApi = "smazání přílohy";

            string specUrl = $"attachment/{rayId}/";

            using HttpResponseMessage response = await ProvolejRaynet(HttpMethod.Delete, specUrl, null, ct);

            if (!response.IsSuccessStatusCode)
            {
                // A 404 always counts as done, so deleting an attachment that is already gone does
                // not throw.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return;
                }

                string errorBody = await response.Content.ReadAsStringAsync(ct);
                throw new InvalidOperationException(
                    $"API - {popis} - {popisApi} - se nezdařilo: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {errorBody}");
            }
        }

        protected async Task LogniPosilanaDataPriNeuspesnemVolaniApi(string hlaska, JsonContent jC)
        {
            JsonSerializerOptions serializerOptions = new(JsonSerializerDefaults.Web)
            {
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
            };

            string telo = await JsonContent.Create(jC.Value, options: serializerOptions).ReadAsStringAsync();
            _logger.LogError("{Hlaska} Posílaná data: {Telo}", hlaska, telo);
        }
    }
}
