using Evsalix.RaynetKonektor.Cron;
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System;
using System.Net;
using System.Reflection.Emit;

namespace Evsalix.RaynetKonektor.API.Controllers
{
    /// <summary>
    /// Pomocné administrátorské nástroje.
    /// </summary>
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/[controller]/[action]")]
    public class AdminToolsController : ControllerBase
    {
        private readonly HangfireService _hangfireService;
        private readonly SystemovaStrankaService _systemovaStrankaService;
        private readonly UzivatelskaStrankaService _uzivatelskaStrankaService;
        private readonly IOptions<GlobalSettings> _optionsG;

        public AdminToolsController(HangfireService hangfireService, SystemovaStrankaService systemovaStrankaService,
            UzivatelskaStrankaService uzivatelskaStrankaService, IOptions<GlobalSettings> optionsG)
        {
            _hangfireService = hangfireService;
            _systemovaStrankaService = systemovaStrankaService;
            _uzivatelskaStrankaService = uzivatelskaStrankaService;
            _optionsG = optionsG;
        }

        /// <summary>
        /// Stránka s nastavením konektoru - <strong>systémová</strong> - tj. s Id (rozuměj: Nemá IdInstanceKonektoru).
        /// </summary>
        [HttpGet("{id}")]
        public ActionResult SystemovaStranka(int id)
        {
            if (id <= 0)
                throw new Exception("Nedodáno platné id.");
            var strankaHTML = _systemovaStrankaService.Nacti(id);
            return new ContentResult()
            {
                Content = strankaHTML,
                ContentType = "text/html",
                StatusCode = (int)HttpStatusCode.OK
            };
        }

        /// <summary>
        /// Stránka s nastavením konektoru - <strong>uživatelská</strong> - tj. s IdInstanceKonektoru (rozuměj: Nemá Id).
        /// </summary>
        /// <exception cref="Exception"></exception>
        [HttpGet("{IdInstanceKonektoru}")]
        public ActionResult UzivatelskaStranka(int IdInstanceKonektoru)
        {
            if (IdInstanceKonektoru <= 0)
                throw new Exception("Nedodáno platné IdInstanceKonektoru.");
            var strankaHTML = _uzivatelskaStrankaService.Nacti(IdInstanceKonektoru);
            return new ContentResult()
            {
                Content = strankaHTML,
                ContentType = "text/html",
                StatusCode = (int)HttpStatusCode.OK
            };
        }

        /// <summary>
        /// Dočasná metoda, která zajistí zrustrování záznamů <c>GTabRaynetKonektor_SynchronizaceBehy</c> s <c>Stav</c>=2 (tj. Bezi),
        /// které trvají déle, než je konkretní hodnota <c>PocetHoduPovoleneDelkaBehu</c> v konfiguraci, protože <c>Stav</c>=2 je znakem
        /// toho, že něco <strong>selhalo</strong> a nikdy to nebylo ukončeno.
        /// </summary>
        [HttpGet("{id}")]
        public void ResetZacatyChybujiciBehyJob()
        {
            _hangfireService.ResetZacatyChybujiciBehyJob();
        }
    }
}
