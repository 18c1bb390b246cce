/*
 * Tests the static helpers in PomFunk: converting Raynet HTML to plain text, comparing keys, and
 * the priority that orders entity and direction pairs in the queue, including the exception for a
 * pair without a priority.
 */
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Staticke;

namespace Evsalix.RaynetKonektor.Tests;

/// <summary>Pomocné funkce: převod HTML z Raynetu na text, porovnání klíčů, priorita entit ve frontě.</summary>
public class PomFunkTests
{
    /// <summary>
    /// The rows show that null gives an empty string, runs of spaces collapse, p and br become line
    /// breaks, ul items get "- ", ol items are numbered, inline tags such as b are dropped, and
    /// entities are decoded once, so &amp;amp;lt; ends as the literal &amp;lt;.
    /// </summary>
    [Theory]
    [InlineData(null, "")]
    [InlineData("<p>První   odstavec</p><p>Druhý</p>", "První odstavec\nDruhý")]
    [InlineData("řádek<br>další<br/>poslední", "řádek\ndalší\nposlední")]
    [InlineData("<p>Nákup:</p><ul><li>jablka</li><li><b>hrušky</b></li></ul>", "Nákup:\n- jablka\n- hrušky")]
    [InlineData("Kroky<ol><li>první</li><li>druhý</li></ol>", "Kroky\n1. první\n2. druhý")]
    [InlineData("<p>A &amp; B &lt;c&gt; &quot;d&quot; &amp;lt;</p>", "A & B <c> \"d\" &lt;")]
    public void HtmlToText_ZachovaOdstavceRadkySeznamyADekodujeEntity(string? html, string ocekavany)
    {
        // The expected text is written with \n and switched to Environment.NewLine, so the
        // function emits the platform line break.
        Assert.Equal(ocekavany.Replace("\n", Environment.NewLine), PomFunk.HtmlToText(html));
    }

    /// <summary>
    /// The rows show that the comparison is case-sensitive and that null never matches.
    /// </summary>
    [Theory]
    [InlineData("tajny-klic", "tajny-klic", true)]
    [InlineData("tajny-klic", "tajny-kliC", false)]
    [InlineData(null, "tajny-klic", false)]
    public void StejneKlice_ShodaJenUStejnychNeprazdnych(string? a, string? b, bool ocekavany)
    {
        Assert.Equal(ocekavany, PomFunk.StejneKlice(a, b));
    }

    [Fact]
    public void PrioritaEntity_UzivateleNejdrivPakOrganizaceOsobyKartyObjednavkyCeniky()
    {
        var poradi = new[]
        {
            (Entita.Uzivatele, SmerSynchronizace.Helios_Raynet),
            (Entita.Organizace, SmerSynchronizace.Helios_Raynet),
            (Entita.Organizace, SmerSynchronizace.Raynet_Helios),
            (Entita.KontaktniOsoba, SmerSynchronizace.Helios_Raynet),
            (Entita.KmenovaKarta, SmerSynchronizace.Helios_Raynet),
            (Entita.Objednavka_DosleObj, SmerSynchronizace.Helios_Raynet),
            (Entita.Cenik, SmerSynchronizace.Helios_Raynet),
        }.Select(x => PomFunk.PrioritaEntity(x.Item1, x.Item2)).ToList();

        // Comparing the list with its sorted copy proves the priorities ascend in the listed
        // order, and the Distinct count proves no two are equal.
        Assert.Equal(poradi.Order(), poradi);
        Assert.Equal(poradi.Count, poradi.Distinct().Count());
        // Both order entities share the same priority.
        Assert.Equal(PomFunk.PrioritaEntity(Entita.Objednavka_DosleObj, SmerSynchronizace.Helios_Raynet),
            PomFunk.PrioritaEntity(Entita.Objednavka_ExpPrikazy, SmerSynchronizace.Helios_Raynet));
    }

    [Theory]
    [InlineData(Entita.Objednavka_Aktivity, SmerSynchronizace.Helios_Raynet)]
    public void PrioritaEntity_NeznamaKombinace_Vyhodi(Entita entita, SmerSynchronizace smer)
    {
        // Assert.Throws requires exactly Exception, not a subtype, with the message "Neznámá
        // entita".
        Assert.Equal("Neznámá entita", Assert.Throws<Exception>(() => PomFunk.PrioritaEntity(entita, smer)).Message);
    }
}
