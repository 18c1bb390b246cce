/*
 * Reads goods master cards (TabKmenZbozi) that are due for synchronization, and writes back the
 * external IDs created for cards, goods groups and assortment nodes. NactiZLoguAsync first
 * resolves the ProductCode definition through PripravDefiniciProductCode. It then builds three SQL
 * texts (a full select, a log-based WHERE and a change-collection batch) and hands them to the
 * base class's NactiZaznamyKeZpracovaniAsync. PridejUzivSloupceAsync and PridejDokumentyAsync pass
 * this class's main table and link ident to the matching base methods. The Update methods each
 * open their own connection and upsert one ID column in an _EXT table.
 */
using Dapper;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Cenik;
using Evsalix.RaynetKonektor.Models.KmenovaKarta;
using Evsalix.RaynetKonektor.Models.Settings;
using static Evsalix.RaynetKonektor.Services.MapovaniUzivAtributuService;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Evsalix.RaynetKonektor.Services.Sql;

/// <summary>
/// Card-specific SQL for the shared loading, enrichment and write-back logic of SqlBaseService; all
/// SQL runs against the connection the base class creates.
/// </summary>
public class SqlKmenovaKartaService : SqlBaseService
{
	private readonly ILogger<SqlKmenovaKartaService> _logger;

	/// <summary>
	/// Entity kind of this service; the batch in NactiZLoguAsync uses Entita.KmenovaKarta directly
	/// rather than this constant.
	/// </summary>
	private const Models.Entita _entita = Models.Entita.KmenovaKarta;
	private const string _hlavniTabulka = "TabKmenZbozi";
	/// <summary>
	/// Column names given to VytvorWhereProZajmoveAtributyLogu to decide which logged changes
	/// count; NactiZLoguAsync also appends the columns requested by the ProductCode definition.
	/// </summary>
	private readonly List<string> _lAtributyStandart;
	/// <summary>
	/// IdentVazby value used to pick document links for cards, both when finding changed or deleted
	/// links in the batch and in PridejDokumentyAsync, so both places use the same value.
	/// </summary>
	private const int _identVazby = 8;

	public SqlKmenovaKartaService(IOptions<DatabaseSettings> optionsD, ILogger<SqlKmenovaKartaService> logger, IOptions<GlobalSettings> optionsG) : base(optionsD, optionsG)
	{
		// The two TabDokumVazba columns are included so that changes to document links also appear
		// as changes of interest.
		_lAtributyStandart =
		[
			"TabKmenZbozi.ID",  // vždy pod pozici 0 vložit id
			"TabKmenZbozi.Nazev1",
			"TabKmenZbozi.SkupZbo",
			"TabKmenZbozi.MJEvidence",
			"TabKmenZbozi.MJVystup",
			"TabKmenZbozi.Poznamka",
			"TabKmenZbozi.SazbaDPHAktVystup",
			"TabKmenZbozi.IdSortiment",
			"TabKmenZbozi.Obrazek",
			"TabKmenZbozi_EXT._RaynetProductId",
			"TabKmenZbozi_EXT._RaynetSynchronizace",
            "TabDokumVazba.IdentVazby",
            "TabDokumVazba.IdTab"
        ];

		_logger = logger;
	}

	public async Task UpdateRaynetIdAsync(int productId, int idKmenovaKarta, CancellationToken ct)
	{
		using var connection = Connection();

		// The connection must be open before ExecuteNonQueryAsync; the using disposes it when the
		// method ends, including on exceptions.
		await connection.OpenAsync(ct);
		string sqlUpdate = @"UPDATE TabKmenZbozi_EXT SET _RaynetProductId = @_RaynetProductId WHERE ID = @ID
IF @@ROWCOUNT = 0
    INSERT TabKmenZbozi_EXT (ID, _RaynetProductId) VALUES(@ID, @_RaynetProductId)";

		using var cmd = new SqlCommand(sqlUpdate, connection)
		{
			CommandType = CommandType.Text
		};

		try
		{
			cmd.Parameters.Add(new SqlParameter("@_RaynetProductId", SqlDbType.Int) { Value = productId });
			cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int) { Value = idKmenovaKarta });
			await cmd.ExecuteNonQueryAsync(ct);
		}
		finally
		{
			if (cmd is not null)
				await cmd.DisposeAsync();
		}
	}

	/// <summary>
	/// Produces the cards to send: a full select of every card flagged for sync, a WHERE over
	/// logged attribute changes, and a batch that collects changed cards from logs, documents and
	/// price lists. celaDefinicePC may be null, in which case the ProductCode definition is read
	/// from the configuration table. The base method decides how the three SQL texts are combined
	/// for idProbihajiciBeh and jeServis.
	/// </summary>
	public async Task<List<KmenovaKartaDB>> NactiZLoguAsync(int idProbihajiciBeh, bool jeServis, string celaDefinicePC, List<MapovaniUzivAtributu> mapovani, CancellationToken ct)
	{
		// hlavni select
        var tPC = await PripravDefiniciProductCode(celaDefinicePC, ct);

        // Columns listed in the definition's brackets, e.g. TabKmenZbozi.RegCis, so that changes
        // to them also trigger a resend of the card.
        var pcPozadaneSloupce = tPC.pozadaneSloupce; // ty se mi hodí do where
        _lAtributyStandart.AddRange(pcPozadaneSloupce);  // kdybych omylem při tvorbě sql dotazu chtěl k nim přidat nějaké LEFT JOIN nebo UNION

        // Full select of cards marked for sync (EXT flag 1) and not in editor state, with JeDelete
        // fixed at 0. MJ uses MJEvidence or MJVystup according to configuration. The VAT rate
        // takes the first valid rate from card-level rows, then group-level rows (NaKmeni 1 before
        // 0, preset first) for own countries, and falls back to kz.SazbaDPHVystup. Each price is
        // the first standard or cost price valid at today's midnight; it is NULL unless price sync
        // is configured. Configuration is joined on 1 = 1, so each card row repeats for every
        // configuration row.
        string sqlKmenovaKarta = $@"DECLARE @DnesniPulnoc DATETIME = CONVERT(DATETIME,CONVERT(DATE, GETDATE()))

SELECT DISTINCT
    JeDelete = 0,
    kz.ID,
    kz.Nazev1,
    kz.SkupZbo,
    ProductCode = {tPC.pcDefinice},
    MJ = IIF(k.KmenoveKarty_TypMJ = {(int)KonfigKmenKartyTypMJ.MJEvidence}, kz.MJEvidence, kz.MJVystup),
    kz.Poznamka,
    SazbaDPHAktVystup =
        ISNULL(
        (SELECT TOP 1 D.SazbaDPH
        FROM (SELECT Z.DruhSazbyDPH, Z.ISOKodZeme, Z.PlatnostOd, Z.PlatnostDo,
        Z.VstupVystup, Z.Prednastaveno, Z.IDKmenZbozi, NULL AS SkupZbo, 1 AS NaKmeni
        FROM TabSazbyDPHZbo AS Z
        WHERE Z.IDKmenZbozi = kz.ID 
        UNION
        SELECT S.DruhSazbyDPH, S.ISOKodZeme, S.PlatnostOd, S.PlatnostDo,
        S.VstupVystup, S.Prednastaveno, NULL, S.SkupZbo, 0
        FROM TabSazbyDPHSku AS S
        WHERE S.SkupZbo = kz.SkupZbo) AS I
        JOIN TabSazbyDPH    AS D
        ON  D.DruhSazbyDPH = I.DruhSazbyDPH
        AND D.ISOKodZeme   = I.ISOKodZeme
        AND ISNULL(D.PlatnostOd,  '19000101 00:00:00.000') <= GETDATE()
        AND ISNULL(D.PlatnostDo,  '99991231 23:59:59.997') >= GETDATE()
        AND ISNULL(D.DatUkonceni, '99991231 23:59:59.997') >= GETDATE()
        WHERE ISNULL(I.PlatnostOd,  '19000101 00:00:00.000') <= GETDATE()
        AND   ISNULL(I.PlatnostDo,  '99991231 23:59:59.997') >= GETDATE()
        AND   I.ISOKodZeme IN(SELECT ISOKod FROM TabZeme WHERE Vlastni = 1)
        AND   I.VstupVystup IN(1,2)
        ORDER BY I.NaKmeni DESC, I.Prednastaveno DESC), kz.SazbaDPHVystup),
    IdSortiment = kz.IdSortiment,
    --RaynetOwnerId = k.VychoziOwnerId,
    RaynetProductId = kze._RaynetProductId,
    RaynetProductCategoryId = sze._RaynetProductCategoryId,
    RaynetProductLineId = se._RaynetProductLineId,
    Obrazek = kz.Obrazek,
    CenaStandart = (SELECT TOP 1 nc.CenaKC
        FROM TabCisNC cnc
        INNER JOIN TabCisNC_EXT cnce ON (cnce.ID = cnc.ID AND cnce._RaynetDruhCeniku = {(int)TypCeniku.Standart})
        INNER JOIN TabNC nc ON (nc.IDKmenZbozi = kz.ID AND nc.IDZboSklad IS NULL AND nc.CenovaUroven = cnc.CenovaUroven AND @DnesniPulnoc BETWEEN ISNULL(nc.DatumOd, @DnesniPulnoc) AND ISNULL(nc.DatumDo, @DnesniPulnoc)) 
        WHERE k.Ceniky_TypSynchronizace = {(int)TypSynchronizace.Helios_Raynet}),
    CenaNaklad = (SELECT TOP 1 nc.CenaKC
        FROM TabCisNC cnc
        INNER JOIN TabCisNC_EXT cnce ON (cnce.ID = cnc.ID AND cnce._RaynetDruhCeniku = {(int)TypCeniku.Naklad})
        INNER JOIN TabNC nc ON (nc.IDKmenZbozi = kz.ID AND nc.IDZboSklad IS NULL AND nc.CenovaUroven = cnc.CenovaUroven AND @DnesniPulnoc BETWEEN ISNULL(nc.DatumOd, @DnesniPulnoc) AND ISNULL(nc.DatumDo, @DnesniPulnoc)) 
        WHERE k.Ceniky_TypSynchronizace = {(int)TypSynchronizace.Helios_Raynet})
FROM TabKmenZbozi kz                     
INNER JOIN TabKmenZbozi_EXT kze ON (kze.ID = kz.ID AND kze._RaynetSynchronizace = 1)
INNER JOIN GTabRaynetKonektor_Konfigurace k ON (1 = 1)
INNER JOIN TabSkupinyZbozi sz ON sz.SkupZbo = kz.SkupZbo
LEFT JOIN TabSkupinyZbozi_EXT sze ON (sze.ID = sz.ID AND k.KmenoveKarty_SynchSkupinyZbozi = 1)
LEFT JOIN TabSortiment_EXT se ON (se.ID = kz.IdSortiment AND k.KmenoveKarty_SynchSortiment = 1)
WHERE kz.JeNovaVetaEditor = 0 ";
        // where klauzule pro "zájmové" atributy (obsahuje různé napojení na uživatelské atributy)

        var sqlZajmoveAtributyLogu = VytvorWhereProZajmoveAtributyLogu(_hlavniTabulka, _lAtributyStandart, mapovani);

		// synchroniazce změn DOKUMENTŮ, CENÍKŮ a zařazení do ke synchronizaci jejich KARET
		// pozn.: musím pokračovat navazující temp tabulkou, protože na ni navazují metody dodatečných údajů: PridejUzivSloupce a PridejDokumenty
		string sqlSynchDokumentuACeniku = $@"--- kdyby bylo pomalé, odliju si data bokem do temp...

DECLARE @TabIdKZ TABLE (ID INT IDENTITY, IdKZ INT, DatACasPoslZmeny DATETIME)
DECLARE @TabDokumentyKeSmazani TABLE (ID INT IDENTITY, IdKZ INT, RaynetAttachmentId INT, DatACasPoslZmeny DATETIME)
--
--pro delete najdu max 2 záznamy pro Tab a EXT pro poslední logované sloupce
--pro JeNovaVetaEditor a D uvidím jako původní hodnotu: ""ID:74497; IDCisKOs:42827; IDOrg:; JeNovaVetaEditor:0;""
--pro _nezobrazovat a D uvidím jako původní hodnotu: ""_Balikobot_Prednastaveno:0; _nezobrazovat:0;""



/* Dokumenty */
-- pořeším smazané dokumenty                
INSERT @TabDokumentyKeSmazani(IdKZ, RaynetAttachmentId, DatACasPoslZmeny)
SELECT y.IdTab, y.RaynetAttachmentId, MAX(DatACasPoslZmeny)
FROM #GTabRaynetKonektor_ZaznamyKOdeslani t
INNER JOIN TabZmenovyLOG zl ON (zl.Tabulka = t.Tabulka AND zl.IDvTab = t.IDvTab AND zl.LogAkce = t.Akce AND LEFT(zl.Old, 1) <> '_' /*tabulka klasik*/)
INNER JOIN TabZmenovyLOG zlExt ON (zlExt.Tabulka = t.Tabulka AND zlExt.IDvTab = t.IDvTab AND zlExt.LogAkce = t.Akce AND LEFT(zlExt.Old, 1) = '_' /*tabulka ext*/)
OUTER APPLY(
    SELECT IdentVazby = SUBSTRING(zl.Old, CHARINDEX('IdentVazby:', zl.Old) + LEN('IdentVazby:'), LEN(zl.Old)),
            IdTab = SUBSTRING(zl.Old, CHARINDEX('IdTab:', zl.Old) + LEN('IdTab:'), LEN(zl.Old)),
			RaynetAttachmentId = SUBSTRING(zlExt.Old, CHARINDEX('_RaynetAttachmentId:', zlExt.Old) + LEN('_RaynetAttachmentId:'), LEN(zlExt.Old))
) x
OUTER APPLY(
    SELECT IdentVazby = CONVERT(INT, TRIM(SUBSTRING(x.IdentVazby, 0, CHARINDEX(';', x.IdentVazby)))),
            IdTab = CONVERT(INT, TRIM(SUBSTRING(x.IdTab, 0, CHARINDEX(';', x.IdTab)))),
            RaynetAttachmentId = CONVERT(INT, TRIM(SUBSTRING(x.RaynetAttachmentId, 0, CHARINDEX(';', x.RaynetAttachmentId))))
) y
WHERE t.Tabulka IN(N'TabDokumVazba') AND t.Akce = 'D'    
AND y.IdentVazby = {_identVazby}  
GROUP BY y.IdTab, y.RaynetAttachmentId

--Zajistím aby tam byly
INSERT @TabIdKZ(IdKZ, DatACasPoslZmeny)
SELECT IdKZ, MAX(DatACasPoslZmeny) FROM @TabDokumentyKeSmazani GROUP BY IdKZ

-- najdu upsert TabDokumVazba
INSERT @TabIdKZ(IdKZ, DatACasPoslZmeny)
SELECT dv.IdTab, MAX(t.DatACasPoslZmeny)
FROM #GTabRaynetKonektor_ZaznamyKOdeslani t
INNER JOIN TabDokumVazba dv ON (dv.ID = t.IDvTab AND dv.IdentVazby = {_identVazby})
WHERE t.Tabulka = N'TabDokumVazba' AND t.Akce <> 'D'
GROUP BY dv.IdTab

-- najdu upsert TabKmenZbozi
INSERT @TabIdKZ(IdKZ, DatACasPoslZmeny)
SELECT t.IDvTab, t.DatACasPoslZmeny
FROM #GTabRaynetKonektor_ZaznamyKOdeslani t
WHERE t.Tabulka IN(N'TabKmenZbozi', N'TabKmenZbozi_EXT')

/* CENNÍKY */
-- přidám karty které nejsou z logu, ale dnes mají vhodnou platnost ceníku
-- synch 1x denně
DECLARE @Dnes DATE = CONVERT(DATE,GETDATE()),
		@Vcera DATE = CONVERT(DATE,DATEADD(DAY, -1, GETDATE())),
        @DnesJizAktualizovano BIT = 0

IF EXISTS(SELECT *
		FROM GTabRaynetKonektor_SynchronizaceBehy
		WHERE Smer = {(int)SmerSynchronizace.Helios_Raynet} AND
              Entita = {(int)Entita.KmenovaKarta} AND
              Stav = {(int)SynchronizaceBehy_Stav.Uspesna} AND
              @Dnes = CONVERT(DATE,DatSpusteni) )
	SET @DnesJizAktualizovano = 1


IF @DnesJizAktualizovano = 0
BEGIN
    INSERT @TabIdKZ(IdKZ, DatACasPoslZmeny)
    SELECT DISTINCT nc.IDKmenZbozi, GETDATE()
    FROM GTabRaynetKonektor_Konfigurace k
    INNER JOIN TabCisNC_EXT cnce ON cnce._RaynetDruhCeniku IN({(int)TypCeniku.Standart},{(int)TypCeniku.Naklad})
    INNER JOIN TabCisNC cnc ON cnc.ID = cncE.ID
    INNER JOIN TabNC nc ON (nc.IDZboSklad IS NULL AND nc.CenovaUroven = cnc.CenovaUroven 
						    AND (@Dnes = CONVERT(DATE,nc.DatumOd) OR @Vcera = CONVERT(DATE,nc.DatumDo)))
    WHERE k.Ceniky_TypSynchronizace = {(int)TypSynchronizace.Helios_Raynet}
        -- a ještě dnes nebyla synchronizovaná...	
	    AND NOT EXISTS(SELECT *
		    FROM GTabRaynetKonektor_SynchronizaceBehyPolozky
		    WHERE IdZaznamu = nc.IDKmenZbozi AND
                  Smer = {(int)SmerSynchronizace.Helios_Raynet} AND
                  Entita = {(int)Entita.KmenovaKarta} AND 
                  Stav = {(int)SynchronizaceBehyPolozky_Stav.Uspesna} AND
                  @Dnes = CONVERT(DATE,DatZpracovani))                		   
END
/* CENNÍKY */

/* převezmu si max datum */
UPDATE t
SET DatACasPoslZmeny = x.MaxDatum
FROM @TabIdKZ t
OUTER APPLY (
    SELECT MaxDatum = MAX(DatACasPoslZmeny)
    FROM @TabIdKZ tt
    WHERE tt.IdKZ = t.IdKZ
) x
/**/

-- smažu duplicity
DELETE  t 
FROM @TabIdKZ t
WHERE EXISTS(SELECT * FROM @TabIdKZ tt WHERE tt.IdKZ = t.IdKZ AND tt.ID > t.ID) 

-- smažu ty které jsem nabral z jiných tabulek, ale jejich změna už je odeslaná
DELETE  t 
FROM @TabIdKZ t
OUTER APPLY (SELECT DatZpracovani = MAX(sbp.DatZpracovani)
             FROM GTabRaynetKonektor_SynchronizaceBehyPolozky sbp
            WHERE sbp.IdZaznamu = t.IdKZ AND sbp.Entita = {(int)Entita.KmenovaKarta} AND sbp.Stav = {(int)SynchronizaceBehyPolozky_Stav.Uspesna} AND sbp.Smer = {(int)SmerSynchronizace.Helios_Raynet}
) x
WHERE ISNULL(x.DatZpracovani, DATEADD(day,-1,t.DatACasPoslZmeny))  >= t.DatACasPoslZmeny

/*Finalni select*/
DECLARE @DnesniPulnoc DATETIME = CONVERT(DATETIME,CONVERT(DATE, GETDATE()))

SELECT DISTINCT
    JeDelete = IIF(kz.ID IS NULL, 1, 0),
    Id = t.IdKZ,  
    kz.Nazev1,
    kz.SkupZbo,                    
    ProductCode = {tPC.pcDefinice},
    MJ = IIF(k.KmenoveKarty_TypMJ = {(int)KonfigKmenKartyTypMJ.MJEvidence}, kz.MJEvidence, kz.MJVystup),
    kz.Poznamka,
    SazbaDPHAktVystup =
        ISNULL(
        (SELECT TOP 1 D.SazbaDPH
        FROM (SELECT Z.DruhSazbyDPH, Z.ISOKodZeme, Z.PlatnostOd, Z.PlatnostDo,
        Z.VstupVystup, Z.Prednastaveno, Z.IDKmenZbozi, NULL AS SkupZbo, 1 AS NaKmeni
        FROM TabSazbyDPHZbo AS Z
        WHERE Z.IDKmenZbozi = kz.ID 
        UNION
        SELECT S.DruhSazbyDPH, S.ISOKodZeme, S.PlatnostOd, S.PlatnostDo,
        S.VstupVystup, S.Prednastaveno, NULL, S.SkupZbo, 0
        FROM TabSazbyDPHSku AS S
        WHERE S.SkupZbo = kz.SkupZbo) AS I
        JOIN TabSazbyDPH    AS D
        ON  D.DruhSazbyDPH = I.DruhSazbyDPH
        AND D.ISOKodZeme   = I.ISOKodZeme
        AND ISNULL(D.PlatnostOd,  '19000101 00:00:00.000') <= GETDATE()
        AND ISNULL(D.PlatnostDo,  '99991231 23:59:59.997') >= GETDATE()
        AND ISNULL(D.DatUkonceni, '99991231 23:59:59.997') >= GETDATE()
        WHERE ISNULL(I.PlatnostOd,  '19000101 00:00:00.000') <= GETDATE()
        AND   ISNULL(I.PlatnostDo,  '99991231 23:59:59.997') >= GETDATE()
        AND   I.ISOKodZeme IN(SELECT ISOKod FROM TabZeme WHERE Vlastni = 1)
        AND   I.VstupVystup IN(1,2)
        ORDER BY I.NaKmeni DESC, I.Prednastaveno DESC), kz.SazbaDPHVystup),
    IdSortiment = kz.IdSortiment,
    --RaynetOwnerId = k.VychoziOwnerId,
    RaynetProductId = kze._RaynetProductId,
    RaynetProductCategoryId = sze._RaynetProductCategoryId,
    RaynetProductLineId = se._RaynetProductLineId,
    Obrazek = kz.Obrazek,
    CenaStandart = (SELECT TOP 1 nc.CenaKC
        FROM TabCisNC cnc
        INNER JOIN TabCisNC_EXT cnce ON (cnce.ID = cnc.ID AND cnce._RaynetDruhCeniku = {(int)TypCeniku.Standart})
        INNER JOIN TabNC nc ON (nc.IDKmenZbozi = kz.ID AND nc.IDZboSklad IS NULL AND nc.CenovaUroven = cnc.CenovaUroven AND @DnesniPulnoc BETWEEN ISNULL(nc.DatumOd, @DnesniPulnoc) AND ISNULL(nc.DatumDo, @DnesniPulnoc)) 
        WHERE k.Ceniky_TypSynchronizace = {(int)TypSynchronizace.Helios_Raynet}),
    CenaNaklad = (SELECT TOP 1 nc.CenaKC
        FROM TabCisNC cnc
        INNER JOIN TabCisNC_EXT cnce ON (cnce.ID = cnc.ID AND cnce._RaynetDruhCeniku = {(int)TypCeniku.Naklad})
        INNER JOIN TabNC nc ON (nc.IDKmenZbozi = kz.ID AND nc.IDZboSklad IS NULL AND nc.CenovaUroven = cnc.CenovaUroven AND @DnesniPulnoc BETWEEN ISNULL(nc.DatumOd, @DnesniPulnoc) AND ISNULL(nc.DatumDo, @DnesniPulnoc)) 
        WHERE k.Ceniky_TypSynchronizace = {(int)TypSynchronizace.Helios_Raynet}),
    RaynetAttachmentIdsKeSmazani = (SELECT STRING_AGG(dks.RaynetAttachmentId, N',') FROM @TabDokumentyKeSmazani dks WHERE dks.IdKZ = t.IdKZ) 
FROM @TabIdKZ t
LEFT JOIN TabKmenZbozi kz ON (kz.ID = t.IdKZ)
LEFT JOIN TabKmenZbozi_EXT kze ON (kze.ID = kz.ID)
LEFT JOIN GTabRaynetKonektor_Konfigurace k ON (1 = 1)
LEFT JOIN TabSkupinyZbozi sz ON sz.SkupZbo = kz.SkupZbo
LEFT JOIN TabSkupinyZbozi_EXT sze ON (sze.ID = sz.ID AND k.KmenoveKarty_SynchSkupinyZbozi = 1)
LEFT JOIN TabSortiment_EXT se ON (se.ID = kz.IdSortiment AND k.KmenoveKarty_SynchSortiment = 1)
WHERE kz.ID IS NULL OR (kz.JeNovaVetaEditor = 0 AND kze._RaynetSynchronizace = 1)";

		// The batch gathers card IDs into @TabIdKZ from four sources. The first is deleted
		// document links, parsed from the Old text of paired log rows (plain and
		// underscore-prefixed _EXT), each value read up to the next ';'; "IdTab:15; …" yields 15.
		// The others are upserted links, card or _EXT log rows, and, until today has a successful
		// run, cards whose price starts today or ended yesterday. Each card then takes its latest
		// change time and keeps only its highest-ID row. Cards already processed successfully at
		// or after that time are dropped; a card with no processing is kept, because the fallback
		// is change time minus one day. The final select left-joins cards, so a missing card gets
		// JeDelete 1, together with its comma-joined attachment IDs to delete.
		return await NactiZaznamyKeZpracovaniAsync<KmenovaKartaDB>(idProbihajiciBeh, Models.Entita.KmenovaKarta, jeServis, sqlKmenovaKarta, sqlZajmoveAtributyLogu, sqlSynchDokumentuACeniku, _hlavniTabulka, ct);
	}

	/// <summary>
	/// Adds user-defined attribute columns to the loaded records through the base implementation,
	/// keyed on TabKmenZbozi and the given mapping.
	/// </summary>
	public async Task PridejUzivSloupceAsync(List<KmenovaKartaDB> lZaznamy, List<MapovaniUzivAtributu> mapovani, CancellationToken ct)
	{
		await base.PridejUzivSloupceAsync<KmenovaKartaDB>(lZaznamy, _hlavniTabulka, mapovani, ct);
	}

    /// <summary>
    /// Attaches card documents through the base implementation; _identVazby limits it to the same
    /// link kind used when detecting document changes.
    /// </summary>
    public async Task PridejDokumentyAsync(List<KmenovaKartaDB> lZaznamy, CancellationToken ct)
    {
        await base.PridejDokumentyAsync<KmenovaKartaDB>(lZaznamy, _identVazby, ct);
    }

    /// <summary>
    /// Returns goods groups with their stored external category ID; the LEFT JOIN keeps groups with
    /// no _EXT row, and their category ID is null.
    /// </summary>
    public async Task<List<SkupinaZboziBase>> NactiSkupinyZbozi(List<string> skupinyZbozi, CancellationToken ct)
    {
        using var connection = Connection();

        await connection.OpenAsync(ct);
        var omezeniSkupinZbozi = "";
        object parametry = null;
        // An empty list adds no WHERE and passes no parameters, so every group is returned;
        // otherwise Dapper expands IN @skupinyZbozi into one parameter per element.
        if (skupinyZbozi.Count > 0)
        {
            omezeniSkupinZbozi = "WHERE sz.SkupZbo IN @skupinyZbozi";
            parametry = new { skupinyZbozi };
        }
        string sqlGetSkupiny = $@"SELECT DISTINCT sz.ID, sz.SkupZbo, sz.Nazev, RaynetProductCategoryId = sze._RaynetProductCategoryId
FROM TabSkupinyZbozi sz 
LEFT JOIN TabSkupinyZbozi_EXT sze ON sze.ID = sz.ID  
{omezeniSkupinZbozi}";
        var cmd = new CommandDefinition(sqlGetSkupiny, parametry, cancellationToken: ct);
        var lData = await connection.QueryAsync<SkupinaZboziBase>(cmd);
        return [.. lData];
    }
    /// <summary>
    /// Returns assortment nodes with their stored external product line ID; nodes without an _EXT
    /// row still appear.
    /// </summary>
    public async Task<List<SortimentBase>> NactiSortiment(List<int> idsSortiment, CancellationToken ct)
    {
        using var connection = Connection();

        await connection.OpenAsync(ct);
        // IDs are written into the SQL as literals: [3, 7] gives " WHERE  s.Id IN(3,7)". An empty
        // list gives no filter, so all nodes are returned.
        string sqlGetSortiment = @$"SELECT DISTINCT s.ID, s.KatAllTecky, s.Nazev, se._RaynetProductLineId
FROM TabSortiment s 
LEFT JOIN TabSortiment_EXT se ON se.ID = s.ID  
{(idsSortiment.Count == 0 ? "" : $" WHERE  s.Id IN({string.Join(',', idsSortiment)})")}";
        var cmd = new CommandDefinition(sqlGetSortiment, cancellationToken: ct);
        var lData = await connection.QueryAsync<SortimentBase>(cmd);
        return [.. lData];
    }
    /// <summary>
    /// Same update-then-insert pattern as UpdateRaynetIdAsync, applied to the goods group's _EXT
    /// row and its category ID column.
    /// </summary>
    public async Task UpdateProductCategoryId(int productCategoryId, int idSkupinaZbozi, CancellationToken ct)
    {
        using var connection = Connection();

        await connection.OpenAsync(ct);
        string sqlUpdate = @"UPDATE TabSkupinyZbozi_EXT SET _RaynetProductCategoryId = @_RaynetProductCategoryId WHERE ID = @ID
IF @@ROWCOUNT = 0
    INSERT TabSkupinyZbozi_EXT (ID, _RaynetProductCategoryId) VALUES(@ID, @_RaynetProductCategoryId)";

        using var cmd = new SqlCommand(sqlUpdate, connection)
        {
            CommandType = CommandType.Text
        };

        try
        {
            cmd.Parameters.Add(new SqlParameter("@_RaynetProductCategoryId", SqlDbType.Int) { Value = productCategoryId });
            cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int) { Value = idSkupinaZbozi });
            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            if (cmd is not null)
                await cmd.DisposeAsync();
        }
    }
    /// <summary>
    /// Same update-then-insert pattern, applied to the assortment node's _EXT row and its product
    /// line ID column.
    /// </summary>
    public async Task UpdateProductLineId(int productLineId, int idSortiment, CancellationToken ct)
    {
        using var connection = Connection();

        await connection.OpenAsync(ct);
        string sqlUpdate = @"UPDATE TabSortiment_EXT SET _RaynetProductLineId = @_RaynetProductLineId WHERE ID = @ID
IF @@ROWCOUNT = 0
    INSERT TabSortiment_EXT (ID, _RaynetProductLineId) VALUES(@ID, @_RaynetProductLineId)";

        using var cmd = new SqlCommand(sqlUpdate, connection)
        {
            CommandType = CommandType.Text
        };

        try
        {
            cmd.Parameters.Add(new SqlParameter("@_RaynetProductLineId", SqlDbType.Int) { Value = productLineId });
            cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int) { Value = idSortiment });
            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            if (cmd is not null)
                await cmd.DisposeAsync();
        }
    }

    /// <summary>
    /// Reads the ProductCode definition text from the configuration table; ExecuteScalarAsync
    /// returns the first column of the first row, or null when the table has no rows.
    /// </summary>
    private async Task<string> NactiProductCodeDefinici(CancellationToken ct)
    {
        using var connection = Connection();

        await connection.OpenAsync(ct);
        const string sqlSelectDefiniceProductCode = @"SELECT KmenoveKarty_DefiniceProductCode FROM GTabRaynetKonektor_Konfigurace";
        using var cmd = new SqlCommand(sqlSelectDefiniceProductCode, connection)
        {
            CommandType = CommandType.Text
        };

        try
        {
            return NullIfDBNull_String(await cmd.ExecuteScalarAsync(ct));
        }
        finally
        {
            if (cmd is not null)
                await cmd.DisposeAsync();
        }
    }

    /// <summary>
    /// Splits a definition such as "[TabKmenZbozi.SkupZbo, TabKmenZbozi.RegCis] CONCAT(kz.SkupZbo,
    /// kz.RegCis)" into the column list ["TabKmenZbozi.SkupZbo", "TabKmenZbozi.RegCis"] and the SQL
    /// expression "CONCAT(kz.SkupZbo, kz.RegCis)". The expression is inserted verbatim as the
    /// ProductCode column of both selects, so it must use the kz alias.
    /// </summary>
    private async Task<(List<string> pozadaneSloupce, string pcDefinice)> PripravDefiniciProductCode(string celaDefinicePC, CancellationToken ct)
    {
        // Only a null argument triggers the configuration read; an empty string is parsed as
        // given.
        if (celaDefinicePC is null) celaDefinicePC = await NactiProductCodeDefinici(ct);

        var lPozadaneSloupce = new List<string>();
        string pcDefinice = "";
		try
		{
			// A definition missing both from the caller and from configuration goes into the catch
			// block below and surfaces as the descriptive invalid-definition exception.
			if (celaDefinicePC is null) throw new Exception();  
            celaDefinicePC = celaDefinicePC.Trim();
			int pcIndexOtevrene = celaDefinicePC.IndexOf("[");
			int pcIndexZavrene = celaDefinicePC.IndexOf("]");

			// Columns are taken only when "[" comes before "]"; otherwise the list stays empty and
			// parsing continues with the expression part.
			if (pcIndexOtevrene >= 0 && pcIndexZavrene > pcIndexOtevrene)
			{
                var pozadaneSloupce = celaDefinicePC[(pcIndexOtevrene + 1)..pcIndexZavrene].Split(",", StringSplitOptions.TrimEntries);
                lPozadaneSloupce.AddRange(pozadaneSloupce);
			}

			// With no "]", IndexOf gives -1, so slicing starts at 0 and the whole text becomes the
			// expression; "kz.RegCis" yields that expression and no extra columns.
			pcDefinice = celaDefinicePC[(pcIndexZavrene + 1)..].Trim();
			// A definition made only of the bracket part, such as "[TabKmenZbozi.RegCis]", leaves
			// an empty expression and is rejected here.
			if (pcDefinice.Trim().Length == 0) throw new Exception();
		}
		catch (Exception)
		{
			// Any failure in parsing, including these deliberate throws, is replaced by one
			// exception that shows the offending text and an example of the expected form.
			throw new Exception($"Neplatná definice ProductCode: {celaDefinicePC}. Očekává se něco jako: [TabKmenZbozi.SkupZbo, TabKmenZbozi.RegCis] CONCAT(kz.SkupZbo, kz.RegCis)");
		}

        return (lPozadaneSloupce, pcDefinice);
    }
}
