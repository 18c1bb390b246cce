/*
 * Tests the conversions of stock cards and orders between Helios and Raynet without user
 * attributes, so BezMapovani with its null database is enough. Helios orders turn into a Raynet
 * sales order inside a given business case and into the business case itself, and both refuse an
 * order whose organization has no Raynet id. A Raynet order turns into a Helios activity whose
 * category and subject come from the plugin configuration.
 */
using System.Text.Json;
using Evsalix.RaynetKonektor.Models.Konfigurace;
using Evsalix.RaynetKonektor.Models.KmenovaKarta;
using Evsalix.RaynetKonektor.Models.Objednavka;
using Evsalix.RaynetKonektor.Models.Objednavka.Raynet;
using Evsalix.RaynetKonektor.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Evsalix.RaynetKonektor.Tests;

/// <summary>Převody kmenových karet a objednávek mezi Heliosem a Raynetem (bez uživatelských atributů).</summary>
public class PrevodyTests
{
    /// <summary>Mapování bez DB: záznamy bez uživatelských sloupců se na mapování neptají.</summary>
    private static readonly MapovaniUzivAtributuService BezMapovani = new(null!, NullLogger<MapovaniUzivAtributuService>.Instance);

    [Fact]
    public void KmenovaKarta_ToRaynetDTO_PreneseUdajeAExtId()
    {
        // Every field gets a distinct value so that a swapped mapping would show up in the tuple
        // comparisons.
        var karta = new KmenovaKartaDB
        {
            Id = 17, ProductCode = "SK1-001", Nazev1 = "Šroub", MJ = "ks", Poznamka = "pozn.", SazbaDPHAktVystup = 21m,
            RaynetProductCategoryId = 3, RaynetProductLineId = 4, CenaNaklad = 6.5m, CenaStandart = 10m,
        };

        var dto = karta.ToRaynetDTO(BezMapovani);

        Assert.Equal(("SK1-001", "Šroub", "ks", "pozn.", 21m), (dto.Code, dto.Name, dto.Unit, dto.Description, dto.TaxRate));
        Assert.Equal((3, 4, 6.5m, 10m), (dto.Category, dto.ProductLine, dto.Cost, dto.Price));
        Assert.Equal("HeIn:17", dto.ExtId);
        // With no user columns on the card, CustomFields is empty rather than null.
        Assert.Empty(dto.CustomFields);
    }

    [Fact]
    public void KmenovaKarta_BezKoduANazvu_ObeChybyVJedneVyjimce()
    {
        // The message names the Helios id and both missing fields, so one exception reports every
        // problem.
        var chyba = Assert.Throws<InvalidDataException>(() => new KmenovaKartaDB { Id = 17 }.ToRaynetDTO(BezMapovani));
        Assert.Contains("HeIn ID 17", chyba.Message);
        Assert.Contains("ProductCode není vyplněn", chyba.Message);
        Assert.Contains("Název není vyplněn", chyba.Message);
    }

    /// <summary>
    /// Shared order with one item; raynetCompanyId defaults to 3, and passing null tests the
    /// rejection.
    /// </summary>
    private static ObjednavkaBase Objednavka(int? raynetCompanyId = 3) => new()
    {
        Id = 8, ParovaciZnak = "OV-1/2026", DatumPripadu = new DateTime(2026, 3, 15, 14, 30, 0), RaynetCompanyId = raynetCompanyId,
        Mena = "EUR", Kurz = 24.5m, SumaValBezDPH = 1000m, RaynetOwnerId = 9, PravdepodVyhryOP = 80,
        RaynetSalesOrderStatusId = 11, RaynetSalesOrderCategoryId = 12, RaynetBusinessCasePhaseId = 13,
        RaynetBusinessCaseTypeId = 14, RaynetBusinessCaseCategoryId = 15,
        Polozky = [new PolozkaObjednavkyBase { RaynetProductId = 101, Mnozstvi = 2, MJ = "ks", JCbezDaniVal = 500m, SazbaDPH = 21m }],
    };

    [Fact]
    public void Objednavka_ToRaynet_HlavickaSPolozkamiVObchodnimPripadu()
    {
        // 55 is the id of an existing business case and ends up in BusinessCase.
        var put = Objednavka().ToRaynet(55, BezMapovani);

        // The name is "Objednávka " plus ParovaciZnak, and TotalAmount is SumaValBezDPH as it
        // stands, 1000, not converted by Kurz 24.5.
        Assert.Equal(("Objednávka OV-1/2026", 3, 55, 9, 1000m), (put.Name, put.Company, put.BusinessCase, put.Owner, put.TotalAmount));
        // ValidFrom keeps only the date of DatumPripadu and drops the 14:30 time.
        Assert.Equal((new DateOnly(2026, 3, 15), true, 11, 12), (put.ValidFrom, put.Sync, put.SalesOrderStatus, put.Category));
        var polozka = Assert.Single(put.Items);
        Assert.Equal((101, 2m, "ks", 500m, 21m), (polozka.Product, polozka.Count, polozka.Unit, polozka.Price, polozka.TaxRate));
    }

    [Fact]
    public void Objednavka_ToBusinessCase_MenaKurzPravdepodobnostAKategorie()
    {
        // The currency id is passed in, while Kurz, PravdepodVyhryOP and the phase, type and
        // category ids come from the order.
        var pripad = Objednavka().ToBusinessCase(currencyId: 2);

        Assert.Equal(("Objednávka OV-1/2026", 3, 9, 1000m, new DateOnly(2026, 3, 15)), (pripad.Name, pripad.Company, pripad.Owner, pripad.TotalAmount, pripad.ValidFrom));
        Assert.Equal((2, 24.5m, 80), (pripad.Currency, pripad.ExchangeRate, pripad.Probability));
        Assert.Equal((13, 14, 15), (pripad.BusinessCasePhase, pripad.BusinessCaseType, pripad.Category));
    }

    [Fact]
    public void Objednavka_BezOrganizaceVRaynetu_PrevodyOdmitnou()
    {
        // Both conversions throw a plain Exception with the same message when RaynetCompanyId is
        // null.
        Assert.Equal("Organizace nemá RaynetCompanyId", Assert.Throws<Exception>(() => Objednavka(null).ToBusinessCase(2)).Message);
        Assert.Equal("Organizace nemá RaynetCompanyId", Assert.Throws<Exception>(() => Objednavka(null).ToRaynet(55, BezMapovani)).Message);
    }

    /// <summary>
    /// With a code the description is "code - name"; without it, it is just the name.
    /// </summary>
    [Theory]
    [InlineData("\"code\":\"OBJ-7\",", "OBJ-7 - Objednávka z webu")]
    [InlineData("", "Objednávka z webu")]
    public void ObjednavkaRaynet_ToHelios_AktivitaZObjednavky(string kod, string ocekavanyPopis)
    {
        // The triple-dollar raw string keeps the JSON braces literal while {{{kod}}} inserts the
        // optional code fragment with its trailing comma.
        var json = $$$"""
            {"id":42,{{{kod}}}"name":"Objednávka z webu","company":{"id":3,"name":"Firma s.r.o."},
             "owner":{"id":9,"fullName":"Jan Novák"},"currency":{"id":1,"value":"CZK"},"validFrom":"2026-03-15",
             "tags":["web"],"extIds":[],"items":[],"attachments":[],"customFields":{}}
            """;
        var objednavka = JsonSerializer.Deserialize<RaynetObjednavkaDetail>(json)!;
        // The activity category and subject id come from the plugin configuration, not from the
        // order.
        var konfigurace = new KonfiguracePluginu { Objednavky = new() { Import_KategorieAktivit = "OBJ", Objednavky_Import_IdPredmetuAktivity = 6 } };

        var aktivita = objednavka.ToHelios(konfigurace, BezMapovani);

        Assert.Equal(ocekavanyPopis, aktivita.Popis);
        // validFrom becomes DatumJednaniOd at midnight, the order id 42 becomes
        // RaynetSalesOrderId, and the owner id 9 becomes RaynetUserAccountId.
        Assert.Equal((new DateTime(2026, 3, 15), 3, 42, 9), (aktivita.DatumJednaniOd, aktivita.RaynetCompanyId, aktivita.RaynetSalesOrderId, aktivita.RaynetUserAccountId));
        Assert.Equal(("OBJ", 6), (aktivita.Kategorie, aktivita.IdPredmetuAktivity));
        // Empty customFields produce no user columns.
        Assert.Empty(aktivita.UzivSloupce);
    }
}
