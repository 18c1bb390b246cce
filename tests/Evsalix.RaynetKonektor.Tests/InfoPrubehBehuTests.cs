/*
 * Checks that item records created against a synchronization run feed its counters and messages
 * when Uspech or Chyba is called, and that the run's own state stays Probiha until NastavStav
 * derives it from the failed items.
 */
using Evsalix.RaynetKonektor.Models;

namespace Evsalix.RaynetKonektor.Tests;

/// <summary>Záznam běhu synchronizace a jeho položek: čítače, stav, zpráva.</summary>
public class InfoPrubehBehuTests
{
    private static InfoPrubehBehu Beh() => new("s_test", Entita.KmenovaKarta, SmerSynchronizace.Helios_Raynet);

    [Fact]
    public void Polozky_UspechAChyba_PocitajiSeDoBehu()
    {
        var beh = Beh();
        // Each item is given the run in its constructor, and its outcome call updates that run's
        // counters.
        var ok = new InfoPrubehPolozkaBehu(beh, 1, SynchronizaceBehyPolozky_Typ.I);
        var spatne = new InfoPrubehPolozkaBehu(beh, 2, SynchronizaceBehyPolozky_Typ.U);

        ok.Uspech();
        spatne.Zpravy.Add("upozornění");
        // Chyba appends the exception message after the messages already in Zpravy, joined with ";
        // ".
        spatne.Chyba(new Exception("Raynet vrátil 400"));

        Assert.Equal((1, 1, 2), (beh.PocUspesne, beh.PocNeuspesne, beh.PocetZpracovanych));
        Assert.Equal((SynchronizaceBehyPolozky_Stav.Uspesna, SynchronizaceBehyPolozky_Stav.Neuspesna), (ok.Stav, spatne.Stav));
        // A success with no messages leaves Zprava null, not an empty string.
        Assert.Null(ok.Zprava);
        Assert.Equal("upozornění; Raynet vrátil 400", spatne.Zprava);
    }

    [Theory]
    [InlineData(0, SynchronizaceBehy_Stav.Uspesna)]
    [InlineData(1, SynchronizaceBehy_Stav.Neuspesna)]
    public void NastavStav_BezParametru_PodleChybnychPolozek(int chyb, SynchronizaceBehy_Stav ocekavany)
    {
        var beh = Beh();
        new InfoPrubehPolozkaBehu(beh, 1, SynchronizaceBehyPolozky_Typ.I).Uspech();
        // One success plus chyb failures, so a single failed item is enough to make the run
        // Neuspesna.
        for (var i = 0; i < chyb; i++)
        {
            new InfoPrubehPolozkaBehu(beh, 2, SynchronizaceBehyPolozky_Typ.I).Chyba(new Exception("x"));
        }

        // Item outcomes do not change the run state; only the NastavStav call sets it.
        Assert.Equal(SynchronizaceBehy_Stav.Probiha, beh.Stav);
        beh.NastavStav();
        Assert.Equal(ocekavany, beh.Stav);
    }
}
