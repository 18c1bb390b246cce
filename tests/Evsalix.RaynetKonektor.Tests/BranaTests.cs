/*
 * Verifies through an in-memory host that startup fails without a database connection string, that
 * the service API answers by its on/off switch, its configured identification and the
 * h-identifikace header, and that the Swagger document lists the service and webhook paths. Tests
 * that use the VychoziAplikace fixture share one host with default settings. Tests that need other
 * settings build their own TestovaciAplikace from key/value overrides and dispose it with using.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Evsalix.RaynetKonektor.Tests;

/// <summary>Start aplikace (validace nastavení), brána servisního API a Swagger.</summary>
public class BranaTests(VychoziAplikace aplikace) : IClassFixture<VychoziAplikace>
{
    private const string Uzivatele = "/api/Servis/Uzivatele/Synchronizovat";

    [Theory]
    [InlineData("")]
    public void Start_BezConnectionString_AplikaceNenastartuje(string? connectionString)
    {
        using var spatna = new TestovaciAplikace(("Database:ConnectionString", connectionString));
        // The host starts on the first CreateClient, so the options validation failure surfaces
        // there wrapped in other exceptions, and GetBaseException unwraps it to the
        // OptionsValidationException.
        var chyba = Assert.ThrowsAny<Exception>(() => spatna.CreateClient());
        var validace = Assert.IsType<OptionsValidationException>(chyba.GetBaseException());
        Assert.Contains("ConnectionString je povinný.", validace.Message);
    }

    /// <summary>
    /// The two rows tell a switched-off API (403, even with the correct identification) from an
    /// enabled API whose configured identification is empty (503).
    /// </summary>
    [Theory]
    [InlineData("false", TestovaciAplikace.Identifikace, HttpStatusCode.Forbidden)]
    [InlineData("true", "", HttpStatusCode.ServiceUnavailable)]
    public async Task ServisniApi_VypnuteNeboNenastavene_Odmitne(string povolen, string identifikace, HttpStatusCode ocekavany)
    {
        using var jina = new TestovaciAplikace(("WebApi:Service:Povolen", povolen), ("WebApi:Service:Identifikace", identifikace));
        var odpoved = await jina.ServisniKlient().PostAsync(Uzivatele, null);
        Assert.Equal(ocekavany, odpoved.StatusCode);
    }

    /// <summary>
    /// Against the default host, a missing or wrong header gives 401 and the matching value gives
    /// 202 Accepted.
    /// </summary>
    [Theory]
    [InlineData(null, HttpStatusCode.Unauthorized)]
    [InlineData("spatna-identifikace", HttpStatusCode.Unauthorized)]
    [InlineData(TestovaciAplikace.Identifikace, HttpStatusCode.Accepted)]
    public async Task ServisniApi_Identifikace_RozhodujeOPristupu(string? hlavicka, HttpStatusCode ocekavany)
    {
        var klient = aplikace.CreateClient();
        // The null row sends no header at all, which is a different case from sending a wrong
        // value.
        if (hlavicka != null)
        {
            klient.DefaultRequestHeaders.Add("h-identifikace", hlavicka);
        }
        var odpoved = await klient.PostAsync(Uzivatele, null);
        Assert.Equal(ocekavany, odpoved.StatusCode);
    }

    [Fact]
    public async Task Swagger_ObsahujeServisniAWebhookEndpointy()
    {
        var json = await aplikace.CreateClient().GetStringAsync("/swagger/v1/swagger.json");
        // Only the path names are collected, and Assert.Subset lets the document contain further
        // endpoints besides these four.
        var cesty = JsonDocument.Parse(json).RootElement.GetProperty("paths").EnumerateObject().Select(p => p.Name).ToHashSet();
        Assert.Subset(cesty, new HashSet<string> { Uzivatele, "/api/Servis/KmenoveKarty/Odeslat", "/api/Servis/Webhook", "/api/Webhook/Webhook" });
    }
}
