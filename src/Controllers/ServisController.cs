using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Fronta;
using Evsalix.RaynetKonektor.Models.Webhook;
using Evsalix.RaynetKonektor.Services;
using Evsalix.RaynetKonektor.Staticke;
using Microsoft.AspNetCore.Mvc;

namespace Evsalix.RaynetKonektor.Controllers
{
    /// <summary>
    /// Servisní API (neveřejná část).
    ///
    /// Chrání ho <see cref="Middleware.ServisniApiBranaMiddleware"/> (path /api/Servis):
    ///   - kontroluje hlavičku h-identifikace proti WebApi:Service:Identifikace
    ///   - pokud je WebApi:Service:Povolen = false, vrací 403 Forbidden
    /// Kontrola je jednotná pro celý kontroler - jednotlivé akce už ji neřeší.
    ///
    /// Vlastní synchronizace se předává do fronty (SpravceFrontyService).
    ///
    /// Endpointy:
    ///   GET    /api/Servis/Webhook                         - zjistí, zda existuje webhook pro tohoto klienta
    ///   PUT    /api/Servis/Webhook                         - založí nový webhook v Raynetu
    ///   DELETE /api/Servis/Webhook?webhookId={id}          - smaže webhook
    ///   POST   /api/Servis/Uzivatele/Synchronizovat        - synchronizace uživatelů
    ///   POST   /api/Servis/Organizace/Odeslat              - do Raynetu se odešlou všechny záznamy, které ještě nejsou v mapování/plánu
    ///   PUT    /api/Servis/Organizace/Stahnout             - ze serveru se stáhnou organizace; použije se plán (nastavení) + mapování
    ///   POST   /api/Servis/KontaktniOsoby/Odeslat          - do Raynetu se odešlou všechny záznamy, které ještě nejsou v mapování/plánu
    ///   PUT    /api/Servis/KontaktniOsoby/Stahnout         - ze serveru se stáhnou kontaktní osoby; použije se plán (nastavení) + mapování
    ///   POST   /api/Servis/KmenoveKarty/Odeslat            - do Raynetu se odešlou kmenové karty
    ///   POST   /api/Servis/Ceniky/Odeslat                  - do Raynetu se odešlou ceníky (Produkty)
    /// </summary>
    [ApiController]
    [Route("api/Servis")]
    public class ServisController : ControllerBase
    {
        #region Fields

        private readonly ILogger<ServisController> _logger;
        private readonly WebhookService _webhook;
        private readonly SpravceFrontyService _fronta;

        #endregion

        #region Constructors

        public ServisController(
            ILogger<ServisController> logger,
            WebhookService webhook,
            SpravceFrontyService fronta)
        {
            _logger = logger;
            _webhook = webhook;
            _fronta = fronta;
        }

        #endregion

        #region Methods - Webhooky

        /// <summary>Zjistí, zda existuje webhook pro Konektor v Raynet CRM.</summary>
        [HttpGet("Webhook")]
        public async Task<ActionResult<WebhookResponse>> Webhook_ZiskejVse(
            [FromHeader(Name = "h-identifikace")] string identifikace,
            CancellationToken ct)
        {
            // The ! only silences the nullable warning; it adds no runtime check, so whatever
            // ZiskejVse returns is passed to Ok unchanged.
            var response = await _webhook.ZiskejVse(ct);
            return Ok(response!);
        }

        /// <summary>Založí nový webhook v Raynet CRM.</summary>
        [HttpPut("Webhook")]
        public async Task<ActionResult> Webhook_Zaloz(
            [FromHeader(Name = "h-identifikace")] string identifikace,
            CancellationToken ct)
        {
            await _webhook.Zaloz(ct);
            // Parameterless Created() answers 201 without a Location header, so callers learn the
            // new webhook id only through the GET endpoint.
            return Created();
        }

        /// <summary>Smaže webhook v Raynet CRM pro Konektor.</summary>
        [HttpDelete("Webhook")]
        public async Task<ActionResult> Webhook_Smaz(
            [FromQuery] string webhookId,
            [FromHeader(Name = "h-identifikace")] string identifikace,
            CancellationToken ct)
        {
            // webhookId comes from the query string and is forwarded as given; the action does no
            // check of its own for an empty or missing value.
            await _webhook.Smaz(webhookId, ct);
            return Ok();
        }

        #endregion

        #region Methods - Uživatelé

        /// <summary>Synchronizace uživatelů.</summary>
        [HttpPost("Uzivatele/Synchronizovat")]
        public ActionResult SynchronizovatUzivatele([FromHeader(Name = "h-identifikace")] string identifikace = null)
        {
            // identifikace is bound here but never read; checking it is left to the gateway
            // middleware on /api/Servis. The 202 only means the job was queued, not that
            // synchronization succeeded. Sending to Raynet takes no parameters, hence null.
            _fronta.PridejDoFrontyServis(Entita.Uzivatele, SmerSynchronizace.Helios_Raynet, PomFunk.OznaceniServis(), null);
            return Accepted();
        }

        #endregion

        #region Methods - Organizace

        /// <summary>Do Raynetu se odešlou všechny organizace, které ještě nejsou v mapování/plánu.</summary>
        [HttpPost("Organizace/Odeslat")]
        public ActionResult OdeslatOrganizace([FromHeader(Name = "h-identifikace")] string identifikace = null)
        {
            // Same direction and null parameters as the other send actions; only the entity
            // differs.
            _fronta.PridejDoFrontyServis(Entita.Organizace, SmerSynchronizace.Helios_Raynet, PomFunk.OznaceniServis(), null);
            return Accepted();
        }

        /// <summary>Ze serveru (Raynetu) se stáhnou organizace; použije se plán synchronizace (nastavení) + mapování.</summary>
        [HttpPut("Organizace/Stahnout")]
        public ActionResult StahnoutOrganizace(
            [FromQuery] bool pouzeNesparovane = false,
            [FromQuery] bool updatePouzeRaynetAtr = false,
            [FromHeader(Name = "h-identifikace")] string identifikace = null)
        {
            // Both flags default to false when omitted from the query, so a bare PUT runs the
            // download with neither restriction.
            var parametry = new ParametryFronty
            {
                PouzeNesparovane = pouzeNesparovane,
                UpdatePouzeRaynetAtr = updatePouzeRaynetAtr
            };
            // Raynet_Helios marks the download direction; the parameters ride along in the queue
            // item and are applied when the job runs.
            _fronta.PridejDoFrontyServis(Entita.Organizace, SmerSynchronizace.Raynet_Helios, PomFunk.OznaceniServis(), parametry);
            return Accepted();
        }

        #endregion

        #region Methods - Kontaktní osoby

        /// <summary>Do Raynetu se odešlou všechny kontaktní osoby, které ještě nejsou v mapování/plánu.</summary>
        [HttpPost("KontaktniOsoby/Odeslat")]
        public ActionResult OdeslatKontaktniOsoby([FromHeader(Name = "h-identifikace")] string identifikace = null)
        {
            _fronta.PridejDoFrontyServis(Entita.KontaktniOsoba, SmerSynchronizace.Helios_Raynet, PomFunk.OznaceniServis(), null);
            return Accepted();
        }

        /// <summary>Ze serveru (Raynetu) se stáhnou kontaktní osoby; použije se plán synchronizace (nastavení) + mapování.</summary>
        [HttpPut("KontaktniOsoby/Stahnout")]
        public ActionResult StahnoutKontaktniOsoby(
            [FromQuery] bool pouzeNesparovane = false,
            [FromHeader(Name = "h-identifikace")] string identifikace = null)
        {
            // Contacts accept only pouzeNesparovane; UpdatePouzeRaynetAtr is not set here, unlike
            // the organization download.
            var parametry = new ParametryFronty { PouzeNesparovane = pouzeNesparovane };
            _fronta.PridejDoFrontyServis(Entita.KontaktniOsoba, SmerSynchronizace.Raynet_Helios, PomFunk.OznaceniServis(), parametry);
            return Accepted();
        }

        #endregion

        #region Methods - Kmenové karty / Ceníky

        /// <summary>Do Raynetu se odešlou kmenové karty.</summary>
        [HttpPost("KmenoveKarty/Odeslat")]
        public ActionResult OdeslatKmenoveKarty([FromHeader(Name = "h-identifikace")] string identifikace = null)
        {
            // Queued like the other sends; the 202 says nothing about how the job ends.
            _fronta.PridejDoFrontyServis(Entita.KmenovaKarta, SmerSynchronizace.Helios_Raynet, PomFunk.OznaceniServis(), null);
            return Accepted();
        }

        /// <summary>Do Raynetu se odešlou ceníky (Produkty).</summary>
        [HttpPost("Ceniky/Odeslat")]
        public ActionResult OdeslatCeniky([FromHeader(Name = "h-identifikace")] string identifikace = null)
        {
            _fronta.PridejDoFrontyServis(Entita.Cenik, SmerSynchronizace.Helios_Raynet, PomFunk.OznaceniServis(), null);
            return Accepted();
        }

        #endregion
    }
}
