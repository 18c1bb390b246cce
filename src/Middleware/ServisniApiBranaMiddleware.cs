/*
 * Guards two route prefixes on each request, using the current WebApiSettings. Calls under
 * /api/Servis need the service enabled (otherwise 403), a non-blank configured Identifikace
 * (otherwise 503), and an h-identifikace header that matches it through PomFunk.StejneKlice
 * (otherwise 401). Calls under /api/Webhook are first filtered by caller IP when
 * PovoleneIpAdresyProVolani is non-empty (403), and then need an x-raynetcrm-token header matching
 * Webhook.SecretToken (401). Each rejection logs, writes a plain-text body and ends the pipeline.
 * Accepted calls and all other paths continue to the next middleware.
 */
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Staticke;
using Microsoft.Extensions.Options;

namespace Evsalix.RaynetKonektor.Middleware
{
    public class ServisniApiBranaMiddleware
    {

        private readonly RequestDelegate _next;
        private readonly ILogger<ServisniApiBranaMiddleware> _logger;

        public ServisniApiBranaMiddleware(ILogger<ServisniApiBranaMiddleware> logger, RequestDelegate next)
        {
            _next = next;
            _logger = logger;
        }

        /// <summary>
        /// IOptions is a parameter of InvokeAsync, not the constructor, so ASP.NET Core resolves it
        /// from the request's services on every call.
        /// </summary>
        public async Task InvokeAsync(HttpContext httpContext, IOptions<WebApiSettings> options)
        {
            var settings = options.Value;
            var remoteIp = NormalizujIp(httpContext.Connection.RemoteIpAddress);
            var remoteIpText = remoteIp?.ToString();
            var metoda = httpContext.Request.Method;
            var cesta = httpContext.Request.Path.ToString();

            // StartsWithSegments matches whole segments and ignores case, so /api/servis/x matches
            // but /api/ServisX does not.
            if (httpContext.Request.Path.StartsWithSegments("/api/Servis"))
            {
                // The enabled switch is checked before any identity check, so a disabled service
                // answers 403 even when the header is correct.
                if (!settings.Service.Povolen)
                {
                    _logger.LogWarning("Servisní API - odmítnuto, servis není povolen. {Metoda} {Cesta}, IP: {RemoteIp}",
                        metoda, cesta, remoteIpText);
                    httpContext.Response.StatusCode = StatusCodes.Status403Forbidden;
                    httpContext.Response.ContentType = "text/plain; charset=utf-8";
                    await httpContext.Response.WriteAsync("Servis není povolen.");
                    return;
                }

                // A blank configured key is treated as missing configuration (503) and is never
                // compared, so no request gets past this point while the setting is blank.
                if (string.IsNullOrWhiteSpace(settings.Service.Identifikace))
                {
                    _logger.LogError("Servisní API - odmítnuto, servis není nakonfigurován (chybí WebApi:Service:Identifikace). {Metoda} {Cesta}, IP: {RemoteIp}",
                        metoda, cesta, remoteIpText);
                    httpContext.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                    httpContext.Response.ContentType = "text/plain; charset=utf-8";
                    await httpContext.Response.WriteAsync("Servis není nakonfigurován.");
                    return;
                }

                // Only the header's presence is tested here; an empty value still goes on to the
                // key comparison.
                if (!httpContext.Request.Headers.TryGetValue("h-identifikace", out var requestToken))
                {
                    _logger.LogWarning("Servisní API - odmítnuto, chybí hlavička h-identifikace. {Metoda} {Cesta}, IP: {RemoteIp}",
                        metoda, cesta, remoteIpText);
                    httpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    httpContext.Response.ContentType = "text/plain; charset=utf-8";
                    await httpContext.Response.WriteAsync("Chybí servisní identifikace.");
                    return;
                }

                // The same StejneKlice comparison is used for the webhook token below.
                if (!PomFunk.StejneKlice(requestToken, settings.Service.Identifikace))
                {
                    _logger.LogWarning("Servisní API - odmítnuto, neplatná servisní identifikace. {Metoda} {Cesta}, IP: {RemoteIp}",
                        metoda, cesta, remoteIpText);
                    httpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    httpContext.Response.ContentType = "text/plain; charset=utf-8";
                    await httpContext.Response.WriteAsync("Neplatná servisní identifikace.");
                    return;
                }

                // Accepted service calls are logged at Information level, while accepted webhook
                // calls are logged only at Debug.
                _logger.LogInformation("Servisní API - volání povoleno. {Metoda} {Cesta}, IP: {RemoteIp}",
                    metoda, cesta, remoteIpText);
            }
            else if (httpContext.Request.Path.StartsWithSegments("/api/Webhook"))
            {
                // An empty whitelist turns IP filtering off entirely, and then only the token
                // check applies.
                if (settings.Webhook.PovoleneIpAdresyProVolani.Count > 0)
                {
                    // Once a whitelist is set, a caller whose IP cannot be determined is refused
                    // rather than let through.
                    if (remoteIp == null)
                    {
                        _logger.LogWarning("Webhook - odmítnuto, nezjištěna IP adresa. {Metoda} {Cesta}", metoda, cesta);
                        httpContext.Response.StatusCode = StatusCodes.Status403Forbidden;
                        httpContext.Response.ContentType = "text/plain; charset=utf-8";
                        await httpContext.Response.WriteAsync("Nezjištěna IP adresa.");
                        return;
                    }

                    if (!JePovolenaIp(remoteIp, settings.Webhook.PovoleneIpAdresyProVolani))
                    {
                        _logger.LogWarning("Webhook - odmítnuto, volání z nepovolené IP. {Metoda} {Cesta}, IP: {RemoteIp}",
                            metoda, cesta, remoteIpText);
                        httpContext.Response.StatusCode = StatusCodes.Status403Forbidden;
                        httpContext.Response.ContentType = "text/plain; charset=utf-8";
                        await httpContext.Response.WriteAsync("Volání z této IP není povoleno.");
                        return;
                    }
                }

                // A caller from an unlisted IP has already been refused before its token is
                // examined.
                if (!httpContext.Request.Headers.TryGetValue("x-raynetcrm-token", out var requestToken))
                {
                    _logger.LogWarning("Webhook - odmítnuto, chybí hlavička x-raynetcrm-token. {Metoda} {Cesta}, IP: {RemoteIp}",
                        metoda, cesta, remoteIpText);
                    httpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    httpContext.Response.ContentType = "text/plain; charset=utf-8";
                    await httpContext.Response.WriteAsync("Chybí autorizační hlavička.");
                    return;
                }

                if (!PomFunk.StejneKlice(requestToken, settings.Webhook.SecretToken))
                {
                    _logger.LogWarning("Webhook - odmítnuto, neplatný token. {Metoda} {Cesta}, IP: {RemoteIp}",
                        metoda, cesta, remoteIpText);
                    httpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    httpContext.Response.ContentType = "text/plain; charset=utf-8";
                    await httpContext.Response.WriteAsync("Neplatná autorizační hlavička.");
                    return;
                }

                _logger.LogDebug("Webhook - volání povoleno. {Metoda} {Cesta}, IP: {RemoteIp}",
                    metoda, cesta, remoteIpText);
            }

            // Předání na další middleware v pipeline
            await _next(httpContext);
        }

        /// <summary>Normalizuje IPv4-mapped IPv6 ("::ffff:x.x.x.x") na čistou IPv4.</summary>
        private static System.Net.IPAddress? NormalizujIp(System.Net.IPAddress? ip)
        {
            // Only IPv4-mapped addresses change. Native IPv6 and plain IPv4 addresses pass through
            // unchanged, and null stays null.
            return ip != null && ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
        }

        /// <summary>Ověří, zda je vzdálená IP mezi povolenými (whitelist IP adres konektor API).</summary>
        private bool JePovolenaIp(System.Net.IPAddress remoteIp, IEnumerable<string> povoleneIp)
        {
            // This is a linear scan, and the entries are re-parsed on every call.
            foreach (var povolena in povoleneIp)
            {
                if (!System.Net.IPAddress.TryParse(povolena?.Trim(), out var povolenaIp))
                {
                    _logger.LogWarning("Webhook - neplatná IP adresa v konfiguraci PovoleneIpAdresyProVolani: {Polozka}", povolena);
                    continue;
                }

                if (NormalizujIp(povolenaIp)!.Equals(remoteIp))
                {
                    return true;
                }
            }
            // No match, including a list made up only of invalid entries, leads to a 403 for the
            // call.
            return false;
        }
    }
}
