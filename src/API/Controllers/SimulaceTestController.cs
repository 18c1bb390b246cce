/*
 * Exposes manual trigger endpoints, hidden from the API explorer, that run one synchronization
 * pass per entity or a connectivity check, and return nothing. Each sync action parses enumSmer
 * into SmerSynchronizace. For Helios_Raynet it calls the matching service's OdesliDoRaynetu. For
 * the other direction, only organizations and contact persons call StahniZRaynetu; the remaining
 * entities throw. The GET and POST variants of each action have identical bodies, so either verb
 * triggers the same work.
 */
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Fronta;
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Models.Uzivatele.Raynet;
using Evsalix.RaynetKonektor.Services.Entity;
using Evsalix.RaynetKonektor.Services.HttpVolani;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration.UserSecrets;
using System;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using static Evsalix.RaynetKonektor.Staticke.PomFunk;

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
        /// <summary>
        /// Entity services come from dependency injection. Each sync action uses exactly one of
        /// them, and the connectivity checks use the SQL or HTTP base service.
        /// </summary>
        private readonly KmenovaKartaService _kmenoveKartyService;
        private readonly OrganizaceService _organizaceService;
        private readonly KontaktniOsobaService _kontaktniOsobyService;
        private readonly CenikService _cenikyService;
        private readonly ObjednavkaService _objednavkyService;
        private readonly SqlBaseService _sql;
        private readonly HttpVolaniBaseService _httpVolani;

        public SimulaceTestController(KmenovaKartaService kmenoveKartyService, OrganizaceService organizaceService,
            KontaktniOsobaService kontaktniOsobyService, CenikService cenikyService, ObjednavkaService objednavkyService,
            SqlBaseService sql, HttpVolaniBaseService httpVolani)
        {
            _kmenoveKartyService = kmenoveKartyService;
            _organizaceService = organizaceService;
            _kontaktniOsobyService = kontaktniOsobyService;
            _cenikyService = cenikyService;
            _objednavkyService = objednavkyService;
            _sql = sql;
            _httpVolani = httpVolani;
        }

        [HttpGet]
        public async Task SpustitOrgGET(string enumSmer)
        {
            // Enum.Parse is case-sensitive here and throws ArgumentException for an unknown name,
            // so enumSmer=Helios_Raynet works but helios_raynet fails before any sync starts. A
            // numeric string is also accepted, and any value other than Helios_Raynet takes the
            // download branch.
            SmerSynchronizace smer = (SmerSynchronizace)Enum.Parse(typeof(SmerSynchronizace), enumSmer);
            // Both branches pass true and the OznaceniServis() label. The download branch also
            // gets a fresh ParametryFronty with its default values. The default cancellation token
            // means a client disconnect does not stop the run.
            await (smer == SmerSynchronizace.Helios_Raynet ? _organizaceService.OdesliDoRaynetu(true, OznaceniServis(), default) : _organizaceService.StahniZRaynetu(true, OznaceniServis(), new ParametryFronty(), default));
        }

        [HttpPost]
        public async Task SpustitOrgPOST(string enumSmer)
        {
            SmerSynchronizace smer = (SmerSynchronizace)Enum.Parse(typeof(SmerSynchronizace), enumSmer);
            await (smer == SmerSynchronizace.Helios_Raynet ? _organizaceService.OdesliDoRaynetu(true, OznaceniServis(), default) : _organizaceService.StahniZRaynetu(true, OznaceniServis(), new ParametryFronty(), default));
        }

        [HttpGet]
        public async Task SpustitKontOsGET(string enumSmer)
        {
            SmerSynchronizace smer = (SmerSynchronizace)Enum.Parse(typeof(SmerSynchronizace), enumSmer);
            // Unlike the organization download, the contact download receives only the
            // PouzeNesparovane flag read from a default ParametryFronty, not the whole object.
            await (smer == SmerSynchronizace.Helios_Raynet ? _kontaktniOsobyService.OdesliDoRaynetu(true, OznaceniServis(), default) : _kontaktniOsobyService.StahniZRaynetu(true, OznaceniServis(), new ParametryFronty().PouzeNesparovane, default));
        }

        [HttpPost]
        public async Task SpustitKontOsPOST(string enumSmer)
        {
            SmerSynchronizace smer = (SmerSynchronizace)Enum.Parse(typeof(SmerSynchronizace), enumSmer);
            await (smer == SmerSynchronizace.Helios_Raynet ? _kontaktniOsobyService.OdesliDoRaynetu(true, OznaceniServis(), default) : _kontaktniOsobyService.StahniZRaynetu(true, OznaceniServis(), new ParametryFronty().PouzeNesparovane, default));
        }

        [HttpGet]
        public async Task SpustitObGET(string enumSmer)
        {
            SmerSynchronizace smer = (SmerSynchronizace)Enum.Parse(typeof(SmerSynchronizace), enumSmer);
            // Orders can only be sent to Raynet. Any other parsed direction throws
            // NotSupportedException inside the conditional, so no service task is started.
            await (smer == SmerSynchronizace.Helios_Raynet ? _objednavkyService.OdesliDoRaynetu(true, OznaceniServis(), default) : throw new NotSupportedException($"{Entita.Objednavka_DosleObj} - Neznámá entita."));
        }

        [HttpPost]
        public async Task SpustitObPOST(string enumSmer)
        {
            SmerSynchronizace smer = (SmerSynchronizace)Enum.Parse(typeof(SmerSynchronizace), enumSmer);
            await (smer == SmerSynchronizace.Helios_Raynet ? _objednavkyService.OdesliDoRaynetu(true, OznaceniServis(), default) : throw new NotSupportedException($"{Entita.Objednavka_DosleObj} - Neznámá entita."));
        }

        [HttpGet]
        public async Task SpustitKKGET(string enumSmer)
        {
            SmerSynchronizace smer = (SmerSynchronizace)Enum.Parse(typeof(SmerSynchronizace), enumSmer);
            // Stock cards follow the same send-only pattern as orders, and the exception message
            // names the KmenovaKarta entity.
            await (smer == SmerSynchronizace.Helios_Raynet ? _kmenoveKartyService.OdesliDoRaynetu(true, OznaceniServis(), default) : throw new NotSupportedException($"{Entita.KmenovaKarta} - Neznámá entita."));
        }

        [HttpPost]
        public async Task SpustitKKPOST(string enumSmer)
        {
            SmerSynchronizace smer = (SmerSynchronizace)Enum.Parse(typeof(SmerSynchronizace), enumSmer);
            await (smer == SmerSynchronizace.Helios_Raynet ? _kmenoveKartyService.OdesliDoRaynetu(true, OznaceniServis(), default) : throw new NotSupportedException($"{Entita.KmenovaKarta} - Neznámá entita."));
        }

        [HttpGet]
        public async Task SpustitCenikyGET(string enumSmer)
        {
            SmerSynchronizace smer = (SmerSynchronizace)Enum.Parse(typeof(SmerSynchronizace), enumSmer);
            // Price lists are also send-only, and the reverse direction throws naming Cenik.
            await (smer == SmerSynchronizace.Helios_Raynet ? _cenikyService.OdesliDoRaynetu(true, OznaceniServis(), default) : throw new NotSupportedException($"{Entita.Cenik} - Neznámá entita."));
        }

        [HttpPost]
        public async Task SpustitCenikyPOST(string enumSmer)
        {
            SmerSynchronizace smer = (SmerSynchronizace)Enum.Parse(typeof(SmerSynchronizace), enumSmer);
            await (smer == SmerSynchronizace.Helios_Raynet ? _cenikyService.OdesliDoRaynetu(true, OznaceniServis(), default) : throw new NotSupportedException($"{Entita.Cenik} - Neznámá entita."));
        }


        [HttpGet]
        public async Task TestdbGET()
        {
            // Loads the plugin configuration purely as a database check and discards the result.
            // An empty configuration table surfaces as an exception from the call.
            await _sql.NactiKonfiguraciPluginu(default);
        }

        [HttpPost]
        public async Task TestdbPOST()
        {
            await _sql.NactiKonfiguraciPluginu(default);
        }

        [HttpGet]
        public async Task TestRaynetuGET()
        {
            // Downloads Raynet user accounts with empty parameters as a reachability check and
            // discards the UzivateleRay result.
            await _httpVolani.ApiStahniAsync<UzivateleRay>("Uživatelé", ApiEntitaRaynet.userAccount, new(), default);
        }

        [HttpPost]
        public async Task TestRaynetuPOST()
        {
            await _httpVolani.ApiStahniAsync<UzivateleRay>("Uživatelé", ApiEntitaRaynet.userAccount, new(), default);
        }

        [HttpGet]
        public async Task Test_GetPriceLists_GET()
        {
            // Fetches price lists typed as object and discards the result, so only the call itself
            // is exercised.
            await _httpVolani.ApiStahniAsync<object>("Ceníky", ApiEntitaRaynet.priceList, new(), default);
        }

        [HttpPost]
        public async Task Test_GetPriceLists_POST()
        {
            await _httpVolani.ApiStahniAsync<object>("Ceníky", ApiEntitaRaynet.priceList, new(), default);
        }
    }
}
