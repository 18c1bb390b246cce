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
        private readonly IOptions<GlobalSettings> _optionsG;

        public AdminToolsController(HangfireService hangfireService, IOptions<GlobalSettings> optionsG)
        {
            _hangfireService = hangfireService;
            _optionsG = optionsG;
        }

        /// <summary>
        /// Dočasná metoda, která zajistí zrustrování záznamů <c>GTabRaynetKonektor_SynchronizaceBehy</c> s <c>Stav</c>=2 (tj. Bezi),
        /// které trvají déle, než je konkretní hodnota <c>PocetHoduPovoleneDelkaBehu</c> v konfiguraci, protože <c>Stav</c>=2 je znakem
        /// toho, že něco <strong>selhalo</strong> a nikdy to nebylo ukončeno.
        /// </summary>
        [HttpGet]
        public void ResetZacatyChybujiciBehyJob()
        {
            // The route is api/AdminTools/{action}, so renaming this method changes its URL. The
            // action returns void, so the caller gets an empty success response whenever this call
            // returns without throwing.
            _hangfireService.ResetZacatyChybujiciBehyJob();
        }
    }
}
