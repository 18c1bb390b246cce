/*
 * Checks the SQL-layer rules that settle a call before any database connection is opened: how the
 * WHERE clause for logged attributes of interest is built, and which missing inputs are refused.
 * Every service here is given a connection string for an unreachable local server, so a test that
 * got as far as connecting would fail with a connection error rather than the asserted exception.
 * The shared static SqlBaseService is only used for string building and early refusals.
 */
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.KmenovaKarta;
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Services;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Evsalix.RaynetKonektor.Tests;

/// <summary>Části SQL vrstvy, které rozhodují před připojením k databázi.</summary>
public class SqlPravidlaTests
{
    /// <summary>
    /// Connect Timeout=1 keeps any accidental connection attempt short, so a wrong path fails fast
    /// instead of stalling the test run.
    /// </summary>
    private static readonly IOptions<DatabaseSettings> Databaze = Options.Create(new DatabaseSettings
    {
        ConnectionString = "Server=127.0.0.1,1;Database=Helios;User Id=x;Password=x;Connect Timeout=1;TrustServerCertificate=True",
    });
    private static readonly IOptions<GlobalSettings> Global = Options.Create(new GlobalSettings { UzivatelKonektoru = "RaynetKonektor" });

    private static readonly SqlBaseService Sql = new(Databaze, Global);

    [Fact]
    public void WhereZajmovychAtributu_StandardniAMapovaneSloupceEXT()
    {
        var mapovani = new List<MapovaniUzivAtributuService.MapovaniUzivAtributu> { new() { SystemovyHelios = "_RaynetKategorie" } };

        // Standard columns are quoted as N'...' with apostrophes doubled ("Pozn'amka" becomes
        // "Pozn''amka"). The mapped attribute "_RaynetKategorie" is appended as the table name
        // plus "_EXT.", giving N'TabKmenZbozi_EXT._RaynetKategorie'.
        var where = Sql.VytvorWhereProZajmoveAtributyLogu("TabKmenZbozi", ["TabKmenZbozi.Nazev1", "TabKmenZbozi.Pozn'amka"], mapovani);

        Assert.Equal("CONCAT(zl.Tabulka, N'.', zl.Sloupec) IN(N'TabKmenZbozi.Nazev1',N'TabKmenZbozi.Pozn''amka',N'TabKmenZbozi_EXT._RaynetKategorie')", where);
    }

    [Fact]
    public void WhereZajmovychAtributu_BezStandardnichAtributu_Vyhodi()
    {
        // With no standard columns and no mapping, the method throws NotSupportedException instead
        // of returning an empty IN() list.
        Assert.Throws<NotSupportedException>(() => Sql.VytvorWhereProZajmoveAtributyLogu("TabKmenZbozi", [], []));
    }

    [Theory]
    [InlineData(true, "", "where", "exec")]
    [InlineData(false, "servis", "", "exec")]
    [InlineData(false, "servis", "where", "")]
    public async Task NactiZaznamy_ChybejiciDotaz_VyhodiPredPripojenim(bool jeServis, string execServis, string zajmoveAtributy, string execZTemp)
    {
        // Each row blanks exactly one query text the chosen branch needs: the service query when
        // jeServis is true, or the WHERE text or temp-table exec when it is false. Getting
        // InvalidOperationException rather than SqlException proves the check runs before
        // connecting.
        var chyba = await Assert.ThrowsAsync<InvalidOperationException>(() => Sql.NactiZaznamyKeZpracovaniAsync<KmenovaKartaDB>(
            1, Entita.KmenovaKarta, jeServis, execServis, zajmoveAtributy, execZTemp, "TabKmenZbozi", CancellationToken.None));
        Assert.StartsWith("Pokud", chyba.Message);
    }

    [Theory]
    [InlineData("")]
    [InlineData("[TabKmenZbozi.SkupZbo, TabKmenZbozi.RegCis]")]
    public async Task DefiniceProductCode_BezVyrazu_NeplatnaPredPripojenim(string definice)
    {
        var sql = new SqlKmenovaKartaService(Databaze, NullLogger<SqlKmenovaKartaService>.Instance, Global);
        // xUnit's ThrowsAsync<Exception> requires the exact type Exception, so both an empty
        // definition and a bare bracketed column list must be refused with a plain Exception.
        var chyba = await Assert.ThrowsAsync<Exception>(() => sql.NactiZLoguAsync(1, false, definice, [], CancellationToken.None));
        Assert.StartsWith("Neplatná definice ProductCode", chyba.Message);
    }
}
