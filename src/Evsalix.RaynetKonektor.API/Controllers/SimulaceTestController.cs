using Evsalix.RaynetKonektor.Cron;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Exceptions;
using Evsalix.RaynetKonektor.Models.RequestModels;
using Evsalix.RaynetKonektor.Services.API;
using Evsalix.RaynetKonektor.Services.Hangfire;
using Evsalix.RaynetKonektor.Services.Mail;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration.UserSecrets;
using System;
using System.Net.Mail;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace Evsalix.RaynetKonektor.API.Controllers
{
    /// <summary>
    /// Pro simulaci a testování synchronizací.
    /// </summary>
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/[controller]/[action]")]
    public class SimulaceTestController : ControllerBase
    {
        private readonly KmenoveKartyService _kmenoveKartyService;
        private readonly OrganizaceService _organizaceService;
        private readonly KontaktniOsobyService _kontaktniOsobyService;
        private readonly CenikyService _cenikyService;
        private readonly ObjednavkyService _objednavkyService;
        private readonly DokumentyService _dokumentyService;
        private readonly SqlBaseService _sql;
        private readonly HangfireService _hfS;
        private readonly ApiService _apiService;
        private readonly MailService _mailService;

        public SimulaceTestController(KmenoveKartyService kmenoveKartyService, OrganizaceService organizaceService,
            KontaktniOsobyService kontaktniOsobyService, CenikyService cenikyService, ObjednavkyService objednavkyService, DokumentyService dokumentyService,
            SqlBaseService sql, HangfireService hfS, ApiService apiService, MailService mailService)
        {
            _kmenoveKartyService = kmenoveKartyService;
            _organizaceService = organizaceService;
            _kontaktniOsobyService = kontaktniOsobyService;
            _cenikyService = cenikyService;
            _objednavkyService = objednavkyService;
            _dokumentyService = dokumentyService;
            _sql = sql;
            _hfS = hfS;
            _apiService = apiService;
            _mailService = mailService;
        }

        [HttpGet]
        public async Task SpustitOrgGET(string enumSmer)
        {
            Smer smer = (Smer)Enum.Parse(typeof(Smer), enumSmer);
            await _organizaceService.SpustitAsync(smer, TypSynchronizace.Vsechny, false, default);
        }

        [HttpPost]
        public async Task SpustitOrgPOST(string enumSmer)
        {
            Smer smer = (Smer)Enum.Parse(typeof(Smer), enumSmer);
            await _organizaceService.SpustitAsync(smer, TypSynchronizace.Vsechny, false, default);
        }

        [HttpGet]
        public async Task SpustitKontOsGET(string enumSmer)
        {
            Smer smer = (Smer)Enum.Parse(typeof(Smer), enumSmer);
            await _kontaktniOsobyService.SpustitAsync(smer, TypSynchronizace.Vsechny, false, default);
        }

        [HttpPost]
        public async Task SpustitKontOsPOST(string enumSmer)
        {
            Smer smer = (Smer)Enum.Parse(typeof(Smer), enumSmer);
            await _kontaktniOsobyService.SpustitAsync(smer, TypSynchronizace.Vsechny, false, default);
        }

        [HttpGet]
        public async Task SpustitObGET(string enumSmer)
        {
            Smer smer = (Smer)Enum.Parse(typeof(Smer), enumSmer);
            await _objednavkyService.SpustitAsync(smer, TypSynchronizace.Vsechny, false, default);
        }

        [HttpPost]
        public async Task SpustitObPOST(string enumSmer)
        {
            Smer smer = (Smer)Enum.Parse(typeof(Smer), enumSmer);
            await _objednavkyService.SpustitAsync(smer, TypSynchronizace.Vsechny, false, default);
        }

        [HttpGet]
        public async Task SpustitKKGET(string enumSmer)
        {
            Smer smer = (Smer)Enum.Parse(typeof(Smer), enumSmer);
            await _kmenoveKartyService.SpustitAsync(smer, TypSynchronizace.Vsechny, false, default);
        }

        [HttpPost]
        public async Task SpustitKKPOST(string enumSmer)
        {
            Smer smer = (Smer)Enum.Parse(typeof(Smer), enumSmer);
            await _kmenoveKartyService.SpustitAsync(smer, TypSynchronizace.Vsechny, false, default);
        }

        [HttpGet]
        public async Task SpustitCenikyGET(string enumSmer)
        {
            Smer smer = (Smer)Enum.Parse(typeof(Smer), enumSmer);
            await _cenikyService.SpustitAsync(smer, TypSynchronizace.Vsechny, false, default);
        }

        [HttpPost]
        public async Task SpustitCenikyPOST(string enumSmer)
        {
            Smer smer = (Smer)Enum.Parse(typeof(Smer), enumSmer);
            await _cenikyService.SpustitAsync(smer, TypSynchronizace.Vsechny, false, default);
        }


        [HttpGet]
        public async Task SpustitDokumentyGET(string enumSmer)
        {
            Smer smer = (Smer)Enum.Parse(typeof(Smer), enumSmer);
            await _dokumentyService.SpustitAsync(smer, TypSynchronizace.Vsechny, false, default);
        }

        [HttpPost]
        public async Task SpustitDokumentyPOST(string enumSmer)
        {
            Smer smer = (Smer)Enum.Parse(typeof(Smer), enumSmer);
            await _dokumentyService.SpustitAsync(smer, TypSynchronizace.Vsechny, false, default);
        }

        [HttpGet]
        public async Task TestdbGET()
        {
            var konfigurace = await _sql.NactiKonfiguraciPluginu(default);
        }

        [HttpPost]
        public async Task TestdbPOST()
        {
            var konfigurace = await _sql.NactiKonfiguraciPluginu(default);
        }

        [HttpGet]
        public void RollBackSynchronizaceObjednavekGET()
        {
            _hfS.R_SO_Roll();
        }

        [HttpPost]
        public void RollBackSynchronizaceObjednavekPOST()
        {
            _hfS.R_SO_Roll();
        }

        [HttpGet]
        public void TestRaynetuGET()
        {
            _apiService.Test_Ziskej_Usera_GET(default);
        }

        [HttpPost]
        public void TestRaynetuPOST()
        {
            _apiService.Test_Ziskej_Usera_GET(default);
        }

        [HttpGet]
        public void Test_GetBankAccounts_GET()
        {
            _apiService.GetBankAccounts(default);
        }

        [HttpPost]
        public void Test_GetBankAccounts_POST()
        {
            _apiService.GetBankAccounts(default);
        }

        [HttpGet]
        public void Test_GetPriceLists_GET()
        {
            _apiService.GetPriceLists(default);
        }

        [HttpPost]
        public void Test_GetPriceLists_POST()
        {
            _apiService.GetPriceLists(default);
        }

        [HttpPost]
        public void TestOdesilacihoMailuPOST()
        {
            _mailService.OdeslatMail("Testovací mail", "Testovací obsah maila", MailPriority.Normal);
        }

        [HttpGet]
        public void TestOdesilacihoMailuGET()
        {
            _mailService.OdeslatMail("Testovací mail", "Testovací obsah maila", MailPriority.Normal);
        }
    }
}
