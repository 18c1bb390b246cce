/*
 * Checks that each entry point (service API endpoint, queue, webhook handler, simulation and admin
 * controllers, timer) reaches the intended service. It does this by waiting in the captured log
 * for the SqlException that the missing Helios database causes, then checking which method names
 * appear in its stack trace. Queued work answers 202 Accepted and fails later in the background,
 * so those tests poll the log. Direct calls fail inside the request and answer 500. Most tests
 * share one VychoziAplikace fixture. The timer tests build their own app because they need
 * different settings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Services;
using Evsalix.RaynetKonektor.Services.Background;
using Evsalix.RaynetKonektor.Services.Entity;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;

namespace Evsalix.RaynetKonektor.Tests;

/// <summary>
/// Každá úloha dojde spoji programu (endpoint, fronta, zpracovatel webhooků, časovač) až ke své službě
/// a skončí na připojení k databázi Helios, která zde není.
/// </summary>
public class SynchronizaceTests(VychoziAplikace aplikace) : IClassFixture<VychoziAplikace>
{
    /// <summary>Počká na chybu fronty pro entitu a ověří, že výjimka z DB prošla danou metodou služby.</summary>
    private static async Task OverChybuFrontyAsync(TestovaciAplikace app, Entita entita, string metodaSluzby)
    {
        // The category is matched by the full type name and the message exactly, so only the queue
        // manager's failure for this entity qualifies. CekejNaAsync waits up to 20 s.
        var zaznam = await app.Logy.CekejNaAsync(z => z.Kategorie == typeof(SpravceFrontyService).FullName
            && z.Zprava == $"{entita} - Nepovedlo se zpracovat frontu.");
        Assert.IsType<SqlException>(zaznam.Vyjimka);
        // A service method's "Class.Method" text in the stack trace proves the database call was
        // made inside that method.
        Assert.Contains(metodaSluzby, zaznam.Vyjimka!.StackTrace);
    }

    [Fact]
    public async Task Uzivatele_Synchronizovat_DojdeKUzivateleService()
    {
        var odpoved = await aplikace.ServisniKlient().PostAsync("/api/Servis/Uzivatele/Synchronizovat", null);
        // 202 only means the work was queued; the real outcome appears later in the log.
        Assert.Equal(HttpStatusCode.Accepted, odpoved.StatusCode);
        await OverChybuFrontyAsync(aplikace, Entita.Uzivatele, "UzivateleService.SynchronizujUzivateleAsync");
    }

    [Fact]
    public async Task KmenoveKarty_Odeslat_DojdeKKmenovaKartaService()
    {
        var odpoved = await aplikace.ServisniKlient().PostAsync("/api/Servis/KmenoveKarty/Odeslat", null);
        Assert.Equal(HttpStatusCode.Accepted, odpoved.StatusCode);
        await OverChybuFrontyAsync(aplikace, Entita.KmenovaKarta, "KmenovaKartaService.OdesliDoRaynetu");
    }

    [Theory]
    [InlineData("POST", "/api/Servis/Organizace/Odeslat", "OrganizaceService.OdesliDoRaynetu")]
    [InlineData("PUT", "/api/Servis/Organizace/Stahnout?pouzeNesparovane=true&updatePouzeRaynetAtr=true", "OrganizaceService.StahniZRaynetu")]
    [InlineData("POST", "/api/Servis/KontaktniOsoby/Odeslat", "KontaktniOsobaService.OdesliDoRaynetu")]
    [InlineData("PUT", "/api/Servis/KontaktniOsoby/Stahnout?pouzeNesparovane=true", "KontaktniOsobaService.StahniZRaynetu")]
    [InlineData("POST", "/api/Servis/Ceniky/Odeslat", "CenikService.OdesliDoRaynetu")]
    public async Task ServisniApi_PredaFronte_DojdeKeSluzbe(string metoda, string cesta, string metodaSluzby)
    {
        // HttpRequestMessage is built by hand because the rows mix POST and PUT; query strings are
        // sent as written.
        var odpoved = await aplikace.ServisniKlient().SendAsync(new HttpRequestMessage(new HttpMethod(metoda), cesta));

        Assert.Equal(HttpStatusCode.Accepted, odpoved.StatusCode);
        // Matching on the service method in the stack trace keeps errors that other tests in the
        // shared fixture leave in the log from satisfying this row.
        var chyba = await aplikace.Logy.CekejNaAsync(z => z.Kategorie.EndsWith("SpravceFrontyService") && z.Vyjimka?.StackTrace?.Contains(metodaSluzby) == true);
        Assert.IsType<SqlException>(chyba.Vyjimka);
    }

    [Theory]
    [InlineData(Entita.Objednavka_DosleObj)]
    public async Task ObjednavkyDoRaynetu_ZFronty_DojdouKObjednavkaService(Entita entita)
    {
        // Enqueues directly on the singleton queue manager, skipping HTTP, to prove the queue
        // alone dispatches the order entity to ObjednavkaService.
        aplikace.Services.GetRequiredService<SpravceFrontyService>().PridejDoFronty(entita, SmerSynchronizace.Helios_Raynet, "test");
        await OverChybuFrontyAsync(aplikace, entita, "ObjednavkaService.OdesliDoRaynetu");
    }

    [Fact]
    public async Task ObjednavkaZRaynetu_Webhook_ZaradiSeADojdeKObjednavkaService()
    {
        var klient = aplikace.CreateClient();
        // Without this token header the webhook is refused with 401.
        klient.DefaultRequestHeaders.Add("x-raynetcrm-token", TestovaciAplikace.WebhookToken);
        // Source "web" keeps the event from being treated as one the connector triggered itself,
        // so it must be queued.
        var telo = """{"type":"record.updated","data":{"entityName":"SalesOrder","entityId":4242,"extIds":[]},"source":{"name":"web","description":""}}""";

        var odpoved = await klient.PostAsync("/api/Webhook/Webhook", new StringContent(telo, Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.Accepted, odpoved.StatusCode);
        // Waits first for the queue manager to log the addition, then for the service's own
        // webhook error, proving the path runs through the queue.
        await aplikace.Logy.CekejNaAsync(z => z.Kategorie == typeof(SpravceWebhookFrontyService).FullName && z.Zprava.Contains("přidán SalesOrder 4242"));
        var chyba = await aplikace.Logy.CekejNaAsync(z => z.Kategorie == typeof(ObjednavkaService).FullName
            && z.Zprava.StartsWith("Nemělo by nastat, spadnutí při webhooku") && z.Zprava.Contains("4242"));
        Assert.IsType<SqlException>(chyba.Vyjimka);
        Assert.Contains("ObjednavkaService.ZpracujWebhook", chyba.Vyjimka!.StackTrace);
    }

    [Theory]
    [InlineData("Company", "OrganizaceService")]
    [InlineData("Person", "KontaktniOsobaService")]
    public async Task Webhook_PodleEntity_DojdeKeSluzbe(string entita, string sluzba)
    {
        var klient = aplikace.CreateClient();
        klient.DefaultRequestHeaders.Add("x-raynetcrm-token", TestovaciAplikace.WebhookToken);
        // An anonymous object serialises to the same JSON shape as the raw string in the test
        // above, here as record.deleted with id 77.
        var udalost = new { type = "record.deleted", data = new { entityName = entita, entityId = 77, extIds = Array.Empty<string>() }, source = new { name = "web", description = "" } };

        var odpoved = await klient.PostAsJsonAsync("/api/Webhook/Webhook", udalost);

        Assert.Equal(HttpStatusCode.Accepted, odpoved.StatusCode);
        // The category suffix "Entity." plus the service name matches loggers from the
        // Services.Entity namespace. The message must name the entity, so Company and Person
        // errors are told apart.
        var chyba = await aplikace.Logy.CekejNaAsync(z => z.Kategorie.EndsWith("Entity." + sluzba) && z.Zprava.Contains("Nemělo by nastat") && z.Zprava.Contains(entita));
        Assert.IsType<SqlException>(chyba.Vyjimka);
    }

    [Fact]
    public async Task SpravaWebhooku_Ziskej_NactePristupKRaynetuZDatabaze()
    {
        var odpoved = await aplikace.ServisniKlient().GetAsync("/api/Servis/Webhook");

        // Webhook management is not queued, so the SqlException propagates through the request and
        // comes back as 500.
        Assert.Equal(HttpStatusCode.InternalServerError, odpoved.StatusCode);
        var chyba = await aplikace.Logy.CekejNaAsync(z => z.Vyjimka is SqlException && z.Vyjimka.StackTrace!.Contains("WebhookService.ZiskejVse"));
        // The stack trace shows the plugin configuration being read from the database inside the
        // Raynet call path.
        Assert.Contains("SqlBaseService.NactiKonfiguraciPluginu", chyba.Vyjimka!.StackTrace);
        Assert.Contains("HttpVolaniBaseService.ProvolejRaynet", chyba.Vyjimka.StackTrace);
    }

    [Fact]
    public async Task SimulaceKmenovychKaret_HeliosRaynet_DojdeKKmenovaKartaService()
    {
        // enumSmer chooses the direction. Helios_Raynet is supported for master cards and reaches
        // the real send method.
        var odpoved = await aplikace.CreateClient().PostAsync("/api/SimulaceTest/SpustitKKPOST?enumSmer=Helios_Raynet", null);

        Assert.Equal(HttpStatusCode.InternalServerError, odpoved.StatusCode);
        var chyba = await aplikace.Logy.CekejNaAsync(z => z.Vyjimka is SqlException && z.Vyjimka.StackTrace!.Contains("SimulaceTestController.SpustitKKPOST"));
        Assert.Contains("KmenovaKartaService.OdesliDoRaynetu", chyba.Vyjimka!.StackTrace);
    }

    [Fact]
    public async Task ResetZacatychChybujicichBehu_DojdeKHangfireService()
    {
        var odpoved = await aplikace.CreateClient().GetAsync("/api/AdminTools/ResetZacatyChybujiciBehyJob");

        Assert.Equal(HttpStatusCode.InternalServerError, odpoved.StatusCode);
        await aplikace.Logy.CekejNaAsync(z => z.Vyjimka is SqlException && z.Vyjimka.StackTrace!.Contains("HangfireService.ResetZacatyChybujiciBehyJob"));
    }

    [Theory]
    [InlineData("SpustitKKPOST", "KmenovaKarta - Neznámá entita.")]
    public async Task Simulace_SmerKteryEntitaNema_Odmitne(string akce, string zprava)
    {
        // Raynet_Helios is a direction the master card entity lacks, so it is refused with
        // NotSupportedException and that exact message.
        var odpoved = await aplikace.CreateClient().PostAsync($"/api/SimulaceTest/{akce}?enumSmer=Raynet_Helios", null);

        Assert.Equal(HttpStatusCode.InternalServerError, odpoved.StatusCode);
        await aplikace.Logy.CekejNaAsync(z => z.Vyjimka is NotSupportedException && z.Vyjimka.Message == zprava);
    }

    [Fact]
    public async Task Casovac_Povoleny_PrvniPruchodHnedNactiKonfiguraciZDatabaze()
    {
        // Gets its own app because the timer settings differ from the fixture's; using disposes
        // the host when the test ends.
        using var app = new TestovaciAplikace(("Global:Casovac", "true"), ("Global:SpustitPrvniCasovacHned", "true"));
        // Reading Services forces the host to start, which starts the timer; no HTTP call is made.
        _ = app.Services;
        var chyba = await app.Logy.CekejNaAsync(z => z.Kategorie == typeof(CasovacService).FullName
            && z.Zprava.EndsWith("Načítání konfigurace časovače."));
        Assert.IsType<SqlException>(chyba.Vyjimka);
    }

    [Fact]
    public async Task Casovac_Vypnuty_JenVarujeANespusti()
    {
        using var app = new TestovaciAplikace(("Global:Casovac", "false"), ("Global:SpustitPrvniCasovacHned", "true"));
        _ = app.Services;
        await app.Logy.CekejNaAsync(z => z.Kategorie == typeof(CasovacService).FullName && z.Zprava == "Časovač není povolen");
        // Checked right after the warning appears, so this is a snapshot at that moment, not proof
        // over time.
        Assert.DoesNotContain(app.Logy.Zpravy, z => z.Kategorie == typeof(CasovacService).FullName && z.Zprava.Contains("Spuštění"));
    }
}
