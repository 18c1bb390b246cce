/*
 * Tests how the webhook endpoint receives calls: the IP whitelist, the token check, skipping
 * events the connector raised itself, and de-duplication in the webhook queue. Requests go
 * straight through TestServer, because only an HttpContext built there lets the caller's remote IP
 * be set. Whitelist tests build their own app with a single allowed address. Token and
 * self-trigger tests use the shared fixture, which has no whitelist. The queue test builds the
 * queue service on its own, without any host.
 */
using System.Net;
using System.Text;
using Evsalix.RaynetKonektor.Models.Webhook;
using Evsalix.RaynetKonektor.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;

namespace Evsalix.RaynetKonektor.Tests;

/// <summary>Příjem webhooku z Raynetu: IP whitelist, token, události vyvolané konektorem, fronta.</summary>
public class WebhookPrijemTests(VychoziAplikace aplikace) : IClassFixture<VychoziAplikace>
{
    /// <summary>
    /// The $$$ raw string keeps the JSON braces literal and uses {{{ }}} for interpolation.
    /// Defaults give a SalesOrder with id 5 from source "web".
    /// </summary>
    private static string Udalost(string zdroj = "web", string popis = "", string typ = "record.updated", int id = 5) =>
        $$$"""{"type":"{{{typ}}}","data":{"entityName":"SalesOrder","entityId":{{{id}}},"extIds":[]},"source":{"name":"{{{zdroj}}}","description":"{{{popis}}}"}}""";

    /// <summary>Pošle webhook přímo přes TestServer, aby šla nastavit IP volajícího (HttpClient ji nenastaví).</summary>
    private static async Task<int> PosliAsync(TestovaciAplikace app, string? token, string? ip = null, string? telo = null)
    {
        // SendAsync runs the full pipeline on a hand-built HttpContext and returns it, so the
        // status code is read from the response.
        var kontext = await app.Server.SendAsync(c =>
        {
            c.Request.Method = "POST";
            c.Request.Path = "/api/Webhook/Webhook";
            c.Request.ContentType = "application/json";
            c.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(telo ?? Udalost()));
            // A null token leaves the header out, covering the missing-token case.
            if (token != null)
            {
                c.Request.Headers["x-raynetcrm-token"] = token;
            }
            // A null ip leaves RemoteIpAddress unset.
            c.Connection.RemoteIpAddress = ip == null ? null : IPAddress.Parse(ip);
        });
        return kontext.Response.StatusCode;
    }

    /// <summary>
    /// Rows: a caller other than the allowed one gets 403; a caller with no IP gets 403; the
    /// IPv4-mapped IPv6 form of the allowed address gets 202, so the mapped form counts as its IPv4
    /// address.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.2", "127.0.0.1", StatusCodes.Status403Forbidden)]
    [InlineData("127.0.0.2", null, StatusCodes.Status403Forbidden)]
    [InlineData("127.0.0.1", "::ffff:127.0.0.1", StatusCodes.Status202Accepted)]
    public async Task Webhook_PovoleneIp_PropustiJenZWhitelistu(string povolena, string? volajici, int ocekavany)
    {
        // Index 0 fills the first entry of the whitelist array in configuration.
        using var app = new TestovaciAplikace(("WebApi:Webhook:PovoleneIpAdresyProVolani:0", povolena));
        Assert.Equal(ocekavany, await PosliAsync(app, TestovaciAplikace.WebhookToken, volajici));
    }

    [Theory]
    [InlineData(null, StatusCodes.Status401Unauthorized)]
    [InlineData("spatny-token", StatusCodes.Status401Unauthorized)]
    [InlineData(TestovaciAplikace.WebhookToken, StatusCodes.Status202Accepted)]
    public async Task Webhook_Token_RozhodujeOPrijeti(string? token, int ocekavany)
    {
        // No IP is set here, yet the correct token gets 202, so with no configured whitelist only
        // the token decides.
        Assert.Equal(ocekavany, await PosliAsync(aplikace, token));
    }

    [Fact]
    public async Task Webhook_VyvolanyKonektorem_NezaradiSeDoFronty()
    {
        // Source "api" with description "konektor" (the configured DescriptionApiKey) is still
        // answered with 202 but logged as triggered by the connector.
        Assert.Equal(StatusCodes.Status202Accepted, await PosliAsync(aplikace, TestovaciAplikace.WebhookToken, telo: Udalost("api", "konektor", id: 77)));

        await aplikace.Logy.CekejNaAsync(z => z.Zprava.Contains("SalesOrder 77") && z.Zprava.Contains("vyvolán konektorem"));
        // The queue manager must have logged nothing for id 77, showing the event was dropped
        // before queuing.
        Assert.DoesNotContain(aplikace.Logy.Zpravy, z => z.Kategorie == typeof(SpravceWebhookFrontyService).FullName && z.Zprava.Contains("SalesOrder 77"));
    }

    /// <summary>
    /// Rows show how duplicates are decided by entity, id and type. Updated then created on the
    /// same record gives 1, and deleted twice gives 1. Updated then deleted gives 2, as does a
    /// different id or a different entity.
    /// </summary>
    [Theory]
    [InlineData("record.updated", "SalesOrder", 5, "record.created", 1)]
    [InlineData("record.deleted", "SalesOrder", 5, "record.deleted", 1)]
    [InlineData("record.updated", "SalesOrder", 5, "record.deleted", 2)]
    [InlineData("record.updated", "SalesOrder", 6, "record.updated", 2)]
    [InlineData("record.updated", "Company", 5, "record.updated", 2)]
    public void WebhookFronta_Duplicita_NezaradiSeDvakrat(string prvniTyp, string druhaEntita, int druheId, string druhyTyp, int ocekavanyPocet)
    {
        // Built directly with a null logger, so no host or database is involved.
        var fronta = new SpravceWebhookFrontyService(NullLogger<SpravceWebhookFrontyService>.Instance);
        fronta.PridatNakonecFronty(new WebhookEvent { Type = prvniTyp, Data = new() { EntityName = "SalesOrder", EntityId = 5 } });
        fronta.PridatNakonecFronty(new WebhookEvent { Type = druhyTyp, Data = new() { EntityName = druhaEntita, EntityId = druheId } });
        Assert.Equal(ocekavanyPocet, fronta.FrontaProCteni().Count);
    }
}
