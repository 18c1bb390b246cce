using System.Net;
using System.Net.Http.Json;
using Microsoft.Data.SqlClient;

namespace Evsalix.RaynetKonektor.Tests;

/// <summary>
/// Servisní API, webhooky a simulace dojdou přes frontu a zpracovatele webhooků ke správné metodě entitní služby
/// (až k připojení k databázi, které tu není).
/// </summary>
public class EntitniSluzbyTests : IClassFixture<VychoziAplikace>
{
    private readonly TestovaciAplikace _aplikace;

    public EntitniSluzbyTests(VychoziAplikace aplikace)
    {
        _aplikace = aplikace;
    }

    [Theory]
    [InlineData("POST", "/api/Servis/Organizace/Odeslat", "OrganizaceService.OdesliDoRaynetu")]
    [InlineData("PUT", "/api/Servis/Organizace/Stahnout?pouzeNesparovane=true&updatePouzeRaynetAtr=true", "OrganizaceService.StahniZRaynetu")]
    [InlineData("POST", "/api/Servis/KontaktniOsoby/Odeslat", "KontaktniOsobaService.OdesliDoRaynetu")]
    [InlineData("PUT", "/api/Servis/KontaktniOsoby/Stahnout?pouzeNesparovane=true", "KontaktniOsobaService.StahniZRaynetu")]
    [InlineData("POST", "/api/Servis/Ceniky/Odeslat", "CenikService.OdesliDoRaynetu")]
    public async Task ServisniApi_PredaFronte_DojdeKeSluzbe(string metoda, string cesta, string metodaSluzby)
    {
        var odpoved = await _aplikace.ServisniKlient().SendAsync(new HttpRequestMessage(new HttpMethod(metoda), cesta));

        Assert.Equal(HttpStatusCode.Accepted, odpoved.StatusCode);
        var chyba = await _aplikace.Logy.CekejNaAsync(z => z.Kategorie.EndsWith("SpravceFrontyService") && z.Vyjimka?.StackTrace?.Contains(metodaSluzby) == true);
        Assert.IsType<SqlException>(chyba.Vyjimka);
    }

    [Theory]
    [InlineData("Company", "OrganizaceService")]
    [InlineData("Person", "KontaktniOsobaService")]
    public async Task Webhook_PodleEntity_DojdeKeSluzbe(string entita, string sluzba)
    {
        var klient = _aplikace.CreateClient();
        klient.DefaultRequestHeaders.Add("x-raynetcrm-token", TestovaciAplikace.WebhookToken);
        var udalost = new { type = "record.deleted", data = new { entityName = entita, entityId = 77, extIds = Array.Empty<string>() }, source = new { name = "web", description = "" } };

        var odpoved = await klient.PostAsJsonAsync("/api/Webhook/Webhook", udalost);

        Assert.Equal(HttpStatusCode.Accepted, odpoved.StatusCode);
        var chyba = await _aplikace.Logy.CekejNaAsync(z => z.Kategorie.EndsWith("Entity." + sluzba) && z.Zprava.Contains("Nemělo by nastat") && z.Zprava.Contains(entita));
        Assert.IsType<SqlException>(chyba.Vyjimka);
    }

    [Fact]
    public async Task SimulaceOrganizaci_RaynetHelios_DojdeKeStazeni()
    {
        var odpoved = await _aplikace.CreateClient().PostAsync("/api/SimulaceTest/SpustitOrgPOST?enumSmer=Raynet_Helios", null);

        Assert.Equal(HttpStatusCode.InternalServerError, odpoved.StatusCode);
        var chyba = await _aplikace.Logy.CekejNaAsync(z => z.Vyjimka is SqlException && z.Vyjimka.StackTrace!.Contains("SimulaceTestController.SpustitOrgPOST"));
        Assert.Contains("OrganizaceService.StahniZRaynetu", chyba.Vyjimka!.StackTrace);
    }
}
