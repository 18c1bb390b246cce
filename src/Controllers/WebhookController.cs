/*
 * Receives Raynet CRM webhook events posted to api/Webhook/Webhook and hands them to
 * WebhookService.ZpracujWebhook, answering 202 Accepted in both outcomes. Events whose source name
 * is "api" and whose description equals the configured DescriptionApiKey are logged and dropped.
 * The log message describes these as triggered by the connector itself, so dropping them keeps the
 * connector's own changes from being processed again.
 */
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Models.Webhook;
using Evsalix.RaynetKonektor.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Evsalix.RaynetKonektor.Controllers
{
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class WebhookController : ControllerBase
    {
        #region Fields

        private readonly ILogger<WebhookController> _logger;
        private readonly WebApiSettings _webApiSettings;
        private readonly WebhookService _webhook;

        #endregion

        #region Constructors

        public WebhookController(ILogger<WebhookController> logger, IOptions<WebApiSettings> options, WebhookService webhook)
        {
            this._logger = logger;
            _webApiSettings = options.Value;
            _webhook = webhook;
        }

        #endregion

        #region Methods

        [HttpPost]
        public ActionResult Webhook([FromBody] WebhookEvent webhookEvent, [FromHeader(Name = "x-raynetcrm-token")] string token)
        {
            _logger.LogDebug("Webhook přijat: {EntityName} {EntityId}, {Typ}, zdroj: {Zdroj}", webhookEvent.Data.EntityName, webhookEvent.Data.EntityId, webhookEvent.Type, webhookEvent.Source.Name);

            // Both conditions must hold, so an API-sourced event with any other description is
            // still processed. The description comparison is ordinal and case-sensitive.
            if (webhookEvent.Source.Name == "api" && webhookEvent.Source.Description == _webApiSettings.Webhook.DescriptionApiKey)
            {
                _logger.LogDebug("Webhook {EntityName} {EntityId}, {Typ} - vyvolán konektorem, ignoruji", webhookEvent.Data.EntityName, webhookEvent.Data.EntityId, webhookEvent.Type);
                return Accepted();
            }

            _webhook.ZpracujWebhook(webhookEvent);
            return Accepted();
        }

        #endregion
    }
}
