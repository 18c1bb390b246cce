/*
 * Verifies that with the licence library replaced by its stub, the licence service reports an
 * invalid licence with the message "Licence neexistuje." for both an empty and a filled key.
 */
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Evsalix.RaynetKonektor.Tests;

/// <summary>Ověření licence s náhradou licenční knihovny (stubs/licence), která vždy odmítá.</summary>
public class LicenceTests
{
    [Fact]
    public void StavLicence_SNahradouKnihovny_NeniPlatnaAniSKlicem()
    {
        // An empty key and a well-formed key both go through, so the result cannot depend on the
        // key.
        foreach (var klic in new[] { "", "AAAA-BBBB-CCCC-DDDD" })
        {
            var licence = new EvsalixLicenceService(NullLogger<EvsalixLicenceService>.Instance,
                Options.Create(new GlobalSettings { UzivatelKonektoru = "RaynetKonektor", LicencniKlic = klic }));

            var stav = licence.StavLicence();

            // The key is passed as the assertion message so a failure shows which iteration broke.
            Assert.False(stav.JePlatna, klic);
            Assert.Equal("Licence neexistuje.", stav.Zprava);
        }
    }
}
