/*
 * Exercises the extension conversions of organizations, contact persons and price lists between
 * Helios DB models and Raynet DTOs, in both directions. Most tests pass BezMapovani, a mapping
 * service built with a null database, which is usable only while records carry no user columns.
 * One test fills the service's private fields by reflection to simulate a loaded mapping without a
 * database. The validation tests check that every missing or unconvertible field is gathered into
 * a single InvalidDataException message instead of failing on the first one.
 */
using System.Reflection;
using System.Text.Json;
using Evsalix.RaynetKonektor.Models.Cenik;
using Evsalix.RaynetKonektor.Models.KontaktniOsoba;
using Evsalix.RaynetKonektor.Models.Organizace;
using Evsalix.RaynetKonektor.Models.Organizace.Raynet;
using Evsalix.RaynetKonektor.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Evsalix.RaynetKonektor.Tests;

/// <summary>Převody organizací, kontaktních osob a ceníků, na kterých stojí jejich entitní služby.</summary>
public class EntitniPrevodyTests
{
    /// <summary>Mapování bez DB: záznamy bez uživatelských sloupců se na mapování neptají.</summary>
    private static readonly MapovaniUzivAtributuService BezMapovani = new(null!, NullLogger<MapovaniUzivAtributuService>.Instance);

    /// <summary>
    /// The rows trace numeric codes to Raynet strings: null state and role give the defaults
    /// B_ACTUAL and A_SUBSCRIBER, 1 and 2 give A_POTENTIAL and C_SUPPLIER, and 3 and 3 give
    /// D_UNATTRACTIVE and D_RIVAL.
    /// </summary>
    [Theory]
    [InlineData(null, null, "B_ACTUAL", "A_SUBSCRIBER")]
    [InlineData(1, 2, "A_POTENTIAL", "C_SUPPLIER")]
    [InlineData(3, 3, "D_UNATTRACTIVE", "D_RIVAL")]
    public void Organizace_ToRaynetDTO_PrevedeStavARoli(int? stav, int? role, string state, string ocekavanaRole)
    {
        var organizace = new OrganizaceDB { Id = 5, Nazev = "Firma", RaynetRating = "A", RaynetOwnerId = 9, PravniForma = 1, RaynetState = stav, RaynetRole = role, ICO = "123" };

        var dto = organizace.ToRaynetDTO(BezMapovani);

        Assert.Equal((state, ocekavanaRole), (dto.State, dto.Role));
        // ExtId is "HeIn:" plus the Helios Id, so Id 5 gives "HeIn:5", and PravniForma 1 turns
        // into Person true.
        Assert.Equal(("Firma", "HeIn:5", "A", 9, true, "123"), (dto.Name, dto.ExtId, dto.Rating, dto.Owner, dto.Person, dto.RegNumber));
    }

    [Fact]
    public void Organizace_ChybejiciUdajeANeznamePrevody_VsechnyChybyVJedneVyjimce()
    {
        // Only Id and the unknown codes 7 and 8 are set, so every required field and both code
        // conversions fail in one call.
        var chyba = Assert.Throws<InvalidDataException>(() => new OrganizaceDB { Id = 5, RaynetState = 7, RaynetRole = 8 }.ToRaynetDTO(BezMapovani));

        foreach (var cast in new[] { "HeIn ID 5", "Název", "Rating", "Owner", "PravniForma", "RaynetState nemá známou konverzi: 7", "RaynetRole nemá známou konverzi: 8" })
        {
            Assert.Contains(cast, chyba.Message);
        }
    }

    [Fact]
    public void RaynetOrganizace_ToHelios_PrevedeStavRoliAZneplatneni()
    {
        // rowInfo.rowAccess INVALID is what sets Stav to 2; C_DEFERRED maps to RaynetState 2,
        // B_PARTNER to RaynetRole 1, and person true to PravniForma 1.
        var json = """{"id":44,"name":"Firma","rowInfo.rowAccess":"INVALID","rating":"B","state":"C_DEFERRED","role":"B_PARTNER","owner":{"id":9},"regNumber":"123","taxNumber":"CZ123","person":true}""";
        var detail = JsonSerializer.Deserialize<RaynetOrganizaceDetail>(json)!;

        var organizace = detail.ToHelios(BezMapovani);

        Assert.Equal((44, "Firma", 2, 2, 1), (organizace.RaynetCompanyId, organizace.Nazev, organizace.Stav, organizace.RaynetState, organizace.RaynetRole));
        Assert.Equal(("B", "123", "CZ123", 9, 1), (organizace.RaynetRating, organizace.ICO, organizace.DIC, organizace.RaynetOwnerId, organizace.PravniForma));
        // With FULL access Stav stays null, so only invalidated Raynet rows mark the Helios
        // record.
        detail.RowAccess = "FULL";
        Assert.Null(detail.ToHelios(BezMapovani).Stav);
    }

    [Fact]
    public void RaynetOrganizace_ToHelios_UzivSloupecJenSHodnotouZPrevodu()
    {
        var mapovani = new MapovaniUzivAtributuService(null!, NullLogger<MapovaniUzivAtributuService>.Instance);
        // The field names _mapovani and _jeNamapovano are looked up by string, so renaming them in
        // MapovaniUzivAtributuService breaks this test at run time rather than at compile time.
        var pole = BindingFlags.NonPublic | BindingFlags.Instance;
        typeof(MapovaniUzivAtributuService).GetField("_mapovani", pole)!.SetValue(mapovani, new List<MapovaniUzivAtributuService.MapovaniUzivAtributu>
        {
            new() { SystemovyHelios = "_Obor", SystemovyRaynet = "Obor_1", MapovaniPrevodu = ["S=Strojírenství"] },
        });
        // Setting _jeNamapovano marks the mapping as already loaded, so the service does not reach
        // for the null database.
        typeof(MapovaniUzivAtributuService).GetField("_jeNamapovano", pole)!.SetValue(mapovani, true);
        var detail = JsonSerializer.Deserialize<RaynetOrganizaceDetail>("""{"id":44,"name":"Firma","owner":{"id":9},"customFields":{"Obor_1":"Strojírenství"}}""")!;

        Assert.Equal("S", detail.ToHelios(mapovani).UzivSloupce["_Obor"]);
        detail.CustomFields["Obor_1"] = JsonSerializer.SerializeToElement("Jiný obor");
        // A Raynet value missing from the translation list leaves the user column out entirely
        // instead of storing the raw text.
        Assert.Empty(detail.ToHelios(mapovani).UzivSloupce);
    }

    [Fact]
    public void KontaktniOsoba_ToRaynetDTO_ChybejiciJmenaAVlastnikVJedneVyjimce()
    {
        // A record with only an Id must report the first name, the last name and the owner
        // together.
        var chyba = Assert.Throws<InvalidDataException>(() => new KontaktniOsobaDB { Id = 3 }.ToRaynetDTO(BezMapovani));
        Assert.Contains("Jméno", chyba.Message);
        Assert.Contains("Příjmení", chyba.Message);
        Assert.Contains("Owner", chyba.Message);

        var dto = new KontaktniOsobaDB { Id = 3, Jmeno = "Jan", Prijmeni = "Novák", RaynetOwnerId = 9, SpojeniEmail = "jan@firma.cz" }.ToRaynetDTO(BezMapovani);
        Assert.Equal(("Jan", "Novák", 9, "HeIn:3", "jan@firma.cz"), (dto.FirstName, dto.LastName, dto.Owner, dto.ExtId, dto.ContactInfo.Email));
    }

    [Fact]
    public void RaynetKontaktniOsoba_ToHelios_ExtIdHeInAPrimarniVztah()
    {
        // Two relationships where only the second is primary, and extIds holding one foreign id
        // and one HeIn id.
        var json = """{"id":70,"firstName":"Jan","lastName":"Novák","owner":{"id":9},"contactInfo":{"email":"jan@firma.cz","tel1":"+420"},"relationships":[{"id":1,"company":{"id":11},"primary":false},{"id":2,"company":{"id":12},"primary":true}],"extIds":["ERP:1","HeIn:321"]}""";
        var detail = JsonSerializer.Deserialize<RaynetKontaktniOsobaDetail>(json)!;

        var osoba = detail.ToHelios(BezMapovani);

        // Id comes from the HeIn ext id (321), not from the Raynet id 70; the company ids are
        // joined with commas in relationship order ("11,12"); the primary relationship gives 12;
        // tel1 lands in SpojeniMobil.
        Assert.Equal((321, 70, 9, "11,12", 12), (osoba.Id, osoba.RaynetPersonId, osoba.RaynetOwnerId, osoba.RaynetCompanyIds_s, osoba.RaynetPrimaryRelationshipCompanyId));
        Assert.Equal(("Jan", "Novák", "jan@firma.cz", "+420"), (osoba.Jmeno, osoba.Prijmeni, osoba.SpojeniEmail, osoba.SpojeniMobil));
        detail.ExtIds = null;
        // Without ext ids the Helios Id stays 0.
        Assert.Equal(0, detail.ToHelios(BezMapovani).Id);
    }

    [Fact]
    public void Cenik_ToRaynet_PlatnostPodlePolozekOdDnes()
    {
        var cenik = new CenikBase { Nazev = "Velkoobchod", CenovaUroven = "VO", PolozkyOdDnes = [new() { DatumOd = new DateTime(2026, 12, 1), DatumDo = new DateTime(2026, 12, 31) }] };

        // 4 is taken as the Raynet currency id and "EUR" as the suffix added to both the name and
        // the code.
        var dto = cenik.ToRaynet(4, "EUR");

        Assert.Equal(("Velkoobchod - EUR", "VO - EUR", 4), (dto.Name, dto.Code, dto.Currency));
        // Validity is taken from the item in PolozkyOdDnes, here 1 to 31 December.
        Assert.Equal((new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 31)), (dto.ValidFrom, dto.ValidTill));
        var bezPolozek = new CenikBase().ToRaynet(4, "CZK");
        // A price list with no items is valid from today and has no end date.
        Assert.Equal((DateOnly.FromDateTime(DateTime.Today), (DateOnly?)null), (bezPolozek.ValidFrom, bezPolozek.ValidTill));
    }

    /// <summary>
    /// Each Helios item yields a CZK row from CenaKC; the EUR and USD rows from Mena1/Mena2 are
    /// added only with RaynetExportCM, and RaynetDPHCM0 sets DPH 0 on those foreign rows only. The
    /// first row shows that RaynetDPHCM0 alone adds nothing.
    /// </summary>
    [Theory]
    [InlineData(false, true, "CZK:100:", 1)]
    [InlineData(true, false, "CZK:100:|EUR:4:|USD:5:", 3)]
    [InlineData(true, true, "CZK:100:|EUR:4:0|USD:5:0", 3)]
    public void Cenik_RozduplikujPolozkyPodleMen_CizimenyJenSExportemCM(bool exportCM, bool dphCM0, string ocekavane, int pocet)
    {
        PolozkaCenikuDB Polozka() => new() { RaynetProductId = 7, CenaKC = 100m, Mena1 = "EUR", CenaVal1 = 4m, Mena2 = "USD", CenaVal2 = 5m };
        var cenik = new CenikBase { RaynetExportCM = exportCM, RaynetDPHCM0 = dphCM0, PolozkyOdDnes = [Polozka()], PolozkyDoVcera = [Polozka()] };

        // Both lists are split separately, each with CZK passed as the home currency.
        cenik.RozduplikujPolozkyPodleMenOdDnes("CZK");
        cenik.RozduplikujPolozkyPodleMenDoVcera("CZK");

        // Each row prints as currency:price:DPH, so an empty DPH appears as nothing after the last
        // colon.
        static string Popis(List<PolozkaCenikuPodleMen> p) => string.Join("|", p.Select(x => $"{x.Mena}:{x.Cena:0}:{x.DPH}"));
        Assert.Equal(ocekavane, Popis(cenik.PolozkyPodleMenOdDnes));
        Assert.Equal(ocekavane, Popis(cenik.PolozkyPodleMenDoVcera));
        Assert.All(cenik.PolozkyPodleMenOdDnes, x => Assert.Equal(7, x.RaynetProductId));
        Assert.Equal(pocet, cenik.PolozkyPodleMenDoVcera.Count);
    }
}
