/*
 * Moves sales-order data in both directions between the local SQL Server tables and Raynet
 * identifiers. On the import side, ZalozHlavickuAsync creates a contact-meeting header in
 * TabKontaktJednani and returns its id. ZalozPolozkuAsync and ZalozPoznamkuAsync take that id to
 * add item rows in TabSvsSpotreba and note rows in TabPoznKontJed. PrepocetCenyPolozkyAsync then
 * takes the item id from ZalozPolozkuAsync and fills in all the price columns. On the export side,
 * the NactiHlavicky_/NactiPolozky_ pairs read received orders or kind-9 goods documents that have
 * no _RaynetSalesOrderId yet, and the UpdateRaynetId_ methods write that id back so later reads
 * skip them. Every method opens and disposes its own connection, so no state passes between calls
 * except through the database.
 */
using Dapper;
using Evsalix.RaynetKonektor.Models.Objednavka;
using Evsalix.RaynetKonektor.Models.Objednavka.Raynet;
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Staticke;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using static Evsalix.RaynetKonektor.Services.MapovaniUzivAtributuService;

namespace Evsalix.RaynetKonektor.Services.Sql
{
    /// <summary>
    /// Relies on members it gets from SqlBaseService: Connection(), _globalSetting, the
    /// DbNullIfNull/NullIfDBNull_Int conversions, DBPrevod and PridejUzivSloupceAsync.
    /// </summary>
    public class SqlObjednavkaService : SqlBaseService
    {
        private readonly ILogger<SqlObjednavkaService> _logger;

        /// <summary>
        /// The database and global options go straight to the base class, which uses them to build
        /// connections and to expose _globalSetting (IdUzivKonektoru, ChytatZmenyOd) to the methods
        /// here.
        /// </summary>
        public SqlObjednavkaService(
            IOptions<DatabaseSettings> optionsD, 
            ILogger<SqlObjednavkaService> logger,
            IOptions<GlobalSettings> optionsG)
            : base(optionsD, optionsG)
        {
            _logger = logger;
        }

        #region Kontaktní Jednání

        /// <summary>
        /// Creates one header and returns its identity. The caller passes the result to
        /// ZalozPolozkuAsync and ZalozPoznamkuAsync. The organization, the DruhCU kind and the
        /// employee are looked up by Raynet ids before the transaction starts. When a lookup finds
        /// nothing, its variable stays NULL and the row is inserted with NULL in that column. The
        /// number sequence is per category: with an existing maximum of 41 the new PoradoveCislo is
        /// 42, and with no rows it is 1. This holds unless the custom procedure
        /// ep_KontaktJednaniPoradoveCislo exists, in which case that procedure decides.
        /// </summary>
        public async Task<int> ZalozHlavickuAsync(AktivitaInsert aktivita, List<MapovaniUzivAtributu> mapovani, CancellationToken ct)
        {
            using var connection = Connection();
            await connection.OpenAsync(ct);

            // The SQL is an interpolated string only so that UzivSloupceToUpdateDB(true) can
            // append extra column assignments to the EXT update. The loop below adds one @Key
            // parameter per UzivSloupce entry for that fragment to use. The row is inserted with
            // BlokovaniEditoru set to the connector's user id and cleared only after the EXT
            // update, all inside one transaction. On any error the CATCH block rolls back and
            // THROW rethrows, so the final SELECT is never reached and the caller gets a
            // SqlException.
            var sql = $@"
DECLARE @CisloOrg INT, @IdAktivity INT, @DruhCU TINYINT, @CisloZam INT
DECLARE @PoradoveCislo INT


SET @CisloOrg = (SELECT co.CisloOrg 
				FROM TabCisOrg_EXT coe
				INNER JOIN TabCisOrg co ON(co.ID = coe.ID)
				WHERE coe._RaynetCompanyId = @RaynetCompanyId)

SET @DruhCU = (SELECT DruhCU FROM TabKategKontJed WHERE Cislo = @Kategorie)

SET @CisloZam = (SELECT cz.Cislo
                FROM TabCisZam_EXT cze
                INNER JOIN TabCisZam cz ON (cz.ID = cze.ID)
                WHERE _RaynetUserAccountId = @RaynetUserAccountId)

BEGIN TRY
    BEGIN TRANSACTION

    IF OBJECT_ID(N'dbo.ep_KontaktJednaniPoradoveCislo','P')IS NOT NULL
    BEGIN
	    EXEC dbo.ep_KontaktJednaniPoradoveCislo @Kategorie, @PoradoveCislo OUT	
    END 
    ELSE
	    SET @PoradoveCislo = (SELECT ISNULL(MAX(PoradoveCislo), 0) + 1 FROM TabKontaktJednani WHERE Kategorie = @Kategorie)


	INSERT INTO TabKontaktJednani
		(PoradoveCislo, Kategorie, Predmet, Typ, Stav, DruhVystupu, MistoKonani,
		DatumJednaniOd, DruhCU, CisloOrg, BlokovaniEditoru,
        CisloZam, Popis)
	VALUES 
		(@PoradoveCislo, @Kategorie, ISNULL((SELECT Text FROM TabKJTexty kjt WHERE kjt.ID = @IdPredmetuAktivity), N''), N'', N'', N'', N'',
		@DatumJednaniOd, @DruhCU, @CisloOrg, @IdUzivKonektoru,
        @CisloZam, @Popis) 	

	SET @IdAktivity = SCOPE_IDENTITY()

    IF NOT EXISTS(SELECT * FROM TabKontaktJednani_EXT WHERE ID = @IdAktivity)
        INSERT TabKontaktJednani_EXT(ID) VALUES(@IdAktivity)

	UPDATE TabKontaktJednani_EXT 
    SET _RaynetSalesOrderId = @RaynetSalesOrderId
        {aktivita.UzivSloupceToUpdateDB(true)} 
    WHERE ID = @IdAktivity
	
    UPDATE TabKontaktJednani
    SET BlokovaniEditoru = NULL
    WHERE ID = @IdAktivity

	COMMIT TRANSACTION;

END TRY
BEGIN CATCH

    IF @@TRANCOUNT > 0
        ROLLBACK TRANSACTION

    ;THROW;

END CATCH

SELECT @IdAktivity                       ";

            // Plain text batch; the header id comes back as the single value of the closing
            // SELECT.
            using var cmd = new SqlCommand(sql, connection)
            {
                CommandType = CommandType.Text
            };
            cmd.Parameters.Add(new SqlParameter("@DatumJednaniOd", SqlDbType.DateTime) { Value = DbNullIfNull(aktivita.DatumJednaniOd) });
            cmd.Parameters.Add(new SqlParameter("@RaynetCompanyId", SqlDbType.Int) { Value = DbNullIfNull(aktivita.RaynetCompanyId) });
            cmd.Parameters.Add(new SqlParameter("@RaynetSalesOrderId", SqlDbType.Int) { Value = DbNullIfNull(aktivita.RaynetSalesOrderId) });
            cmd.Parameters.Add(new SqlParameter("@RaynetUserAccountId", SqlDbType.Int) { Value = DbNullIfNull(aktivita.RaynetUserAccountId) });
            // Kategorie is sent as NVARCHAR(3). It is both the lookup key into TabKategKontJed and
            // the scope of the PoradoveCislo sequence.
            cmd.Parameters.Add(new SqlParameter("@Kategorie", SqlDbType.NVarChar, 3) { Value = DbNullIfNull(aktivita.Kategorie) });
            cmd.Parameters.Add(new SqlParameter("@IdPredmetuAktivity", SqlDbType.Int) { Value = DbNullIfNull(aktivita.IdPredmetuAktivity) });
            // The parameter size is the text's own length, so the whole description is sent. A
            // null description gets size 0 together with a DBNull value.
            cmd.Parameters.Add(new SqlParameter("@Popis", SqlDbType.NVarChar, (aktivita.Popis ?? "").Length) { Value = DbNullIfNull(aktivita.Popis) });
            // This value is written into BlokovaniEditoru during the insert and reset to NULL
            // before commit, so it is only visible inside the transaction.
            cmd.Parameters.Add(new SqlParameter("@IdUzivKonektoru", SqlDbType.Int) { Value = _globalSetting.IdUzivKonektoru });

            //založím si všechny uživatelské atributy
            foreach (var kv in aktivita.UzivSloupce)
            {
                // Each user attribute gets its SQL type from the first mapping whose
                // SystemovyHelios equals the dictionary key, converted by DBPrevod. If no mapping
                // matches, First() throws InvalidOperationException before anything is executed.
                // With duplicate mappings, the first one wins.
                cmd.Parameters.Add(new SqlParameter("@" + kv.Key, DBPrevod(mapovani.Where(x => x.SystemovyHelios == kv.Key).Select(x => x.DatTypHelios).First())) { Value = DbNullIfNull(kv.Value) });
            }

            var res = await cmd.ExecuteScalarAsync(ct);

            var idAktivity = NullIfDBNull_Int(res);
            // A null here means the batch produced no identity. In that case the header id cannot
            // be trusted, so the method stops with an exception instead of returning 0.
            if (idAktivity == null)
            {
                throw new Exception("Nevrátilo se ID založené hlavičky aktivity");
            }

            return Convert.ToInt32(idAktivity);
        }

        #endregion

        #region Kontaktní Jednání - Položky
        public async Task<int> ZalozPolozkuAsync(RaynetObjednavkaDetail.RaynetObjednavkaDetailItem objednavkaRayItem, string mena, int idAktivity, CancellationToken ct)
        {
            using var connection = Connection();
            await connection.OpenAsync(ct);

            // The item copies group, registration number and the four names from the product
            // master. It is marked as a service when either the master or the warehouse tree node
            // has DruhSkladu 0. The identity is selected before hp_CopyExtAtributy runs, so the
            // returned value is the item id and not anything produced by the copy step.
            var sql = @"DECLARE @Poradi INT, @IdZboSklad INT, @IdKmenZbozi INT, @IdSklad NVARCHAR(30), @IdPolozky INT

SET @IdKmenZbozi = (SELECT ID FROM TabKmenZbozi_EXT WHERE _RaynetProductId = @RaynetProductId)
IF @IdKmenZbozi IS NULL
BEGIN
	RAISERROR(N'Nenalezena kmenová karta.', 16, 1)
	RETURN
END

SET @IdSklad = (SELECT kkj.SkladZbozi 
				FROM TabKontaktJednani kj
				INNER JOIN TabKategKontJed kkj ON(kkj.Cislo = kj.Kategorie)
				WHERE kj.ID = @IdAktivity)

SET @IdZboSklad = (SELECT ID FROM TabStavSkladu WHERE IDSklad = @IdSklad AND IDKmenZbozi = @IDKmenZbozi)
IF @IdZboSklad IS NULL
BEGIN
    EXEC hp_InsertStavSkladu @IDKmenZbozi, @IdSklad, @IdZboSklad OUT
    IF @@ERROR <> 0
    BEGIN
	    RAISERROR(N'Nepodařilo se založit skladovou kartu.', 16, 1)
	    RETURN
    END
END

DECLARE @Kurz NUMERIC(19,6), @JednotkaMeny INT
EXEC dbo.hp_EUR_NajdiKurz -3, @Mena, NULL, @Kurz OUT, NULL, @JednotkaMeny OUT
IF @@ERROR <> 0
BEGIN
    RAISERROR(N'Nepodařilo se najít kurz.', 16, 1)
    RETURN
END
                    
SELECT @Kurz = ISNULL(@Kurz, 1), @JednotkaMeny = ISNULL(@JednotkaMeny, 1) 

/*
DECLARE @SazbaDPH NUMERIC(5,2)
EXEC dbo.hp_GetSazbuDPH @SazbaDPH OUT, NULL, NULL, 2, @IdKmenZbozi, NULL, NULL, NULL, N''
IF @@ERROR <> 0
BEGIN
    RAISERROR(N'Nepodařilo se najít sazbu DPH.', 16, 1)
    RETURN
END
*/

SET @Poradi = (SELECT ISNULL(MAX(Poradi), 0) + 1
				FROM TabSvsSpotreba WHERE IDKonJed = @IdAktivity)

INSERT INTO TabSvsSpotreba
	(IDKonJed, IDZboSklad, IDKmenZbozi, IDSklad, Poradi,
	Sluzba, 
	SkupZbo, RegCis, Nazev1, Nazev2, Nazev3, Nazev4, 
	Zadanku, Fakturuj, VstupniCena, Mnozstvi, Mena, Kurz, JednotkaMeny, 
	JCbezDani, JCsDPH, CCbezDani, CCsDPH, 
    JCbezDaniVal,
    JCsDPHVal, CCbezDaniVal, CCsDPHVal,
    Popis, MJ, SazbaDPH/*, BlokovaniEditoru*/)
SELECT
	@IdAktivity, @IdZboSklad, @IDKmenZbozi, @IDSklad, @Poradi,
	CAST(CASE WHEN (k.DruhSkladu=0) OR (t.DruhSkladu=0) THEN 1 ELSE 0 END AS BIT),
	k.SkupZbo, k.RegCis, k.Nazev1, k.Nazev2, k.Nazev3, k.Nazev4,
	1,1,4, @Mnozstvi, @Mena, @Kurz, @JednotkaMeny,                    	
    0, 0, 0, 0,
    @JCbezDaniVal,
    0, 0, 0,
    N'', @MJ, @SazbaDPH/*, @IdUzivKonektoru*/                     
FROM TabStavSkladu AS s
JOIN TabKmenZbozi AS k ON k.ID = s.IDKmenZbozi
JOIN TabStrom AS t ON s.IDSklad = t.Cislo
WHERE s.ID= @IdZboSklad
IF @@ERROR <> 0
BEGIN
    RAISERROR(N'Nepodařilo založit položku.', 16, 1)
    RETURN
END
SET @IdPolozky = SCOPE_IDENTITY()
SELECT @IdPolozky

EXEC hp_CopyExtAtributy @IdZboSklad, @IdPolozky, N'TabStavSkladu', N'TabSvsSpotreba', 0, 0
IF @@ERROR <> 0
BEGIN
    RAISERROR(N'Nepodařilo se rozkopírovat externí atributy.', 16, 1)
    RETURN
END                    ";

            using var cmd = new SqlCommand(sql, connection)
            {
                CommandType = CommandType.Text
            };

            // The product id is read through PriceListItem.Product, so a line without a price-list
            // item fails with NullReferenceException before any SQL runs.
            cmd.Parameters.Add(new SqlParameter("@RaynetProductId", SqlDbType.Int) { Value = DbNullIfNull(objednavkaRayItem.PriceListItem.Product.Id) });
            cmd.Parameters.Add(new SqlParameter("@Mnozstvi", SqlDbType.Decimal) { Value = DbNullIfNull(objednavkaRayItem.Count) });
            cmd.Parameters.Add(new SqlParameter("@SazbaDPH", SqlDbType.Int) { Value = DbNullIfNull(objednavkaRayItem.TaxRate) });
            // Price is the unit price in the order currency. It is stored as JCbezDaniVal, the
            // only price input that PrepocetCenyPolozkyAsync reads back.
            cmd.Parameters.Add(new SqlParameter("@JCbezDaniVal", SqlDbType.Decimal) { Value = DbNullIfNull(objednavkaRayItem.Price) });
            cmd.Parameters.Add(new SqlParameter("@IdAktivity", SqlDbType.Int) { Value = DbNullIfNull(idAktivity) });
            cmd.Parameters.Add(new SqlParameter("@MJ", SqlDbType.NVarChar, (objednavkaRayItem.Unit ?? "").Length) { Value = DbNullIfNull(objednavkaRayItem.Unit) });
            // The currency code is passed both to the rate lookup and into the item's Mena column.
            // The parameter is sized to 3 characters.
            cmd.Parameters.Add(new SqlParameter("@Mena", SqlDbType.NVarChar, 3) { Value = DbNullIfNull(mena) });

            var res = await cmd.ExecuteScalarAsync(ct);
            // If the insert selects no row, for example because the stock card's warehouse has no
            // TabStrom node, the identity is NULL. Convert.ToInt32 then yields 0 rather than
            // throwing, unlike the header method.
            return Convert.ToInt32(NullIfDBNull_Int(res));
        }

        /// <summary>
        /// Stores a readable summary of one order line as a note on the header and returns the note
        /// id. The parameter order here is (item, idAktivity, mena), which differs from
        /// ZalozPolozkuAsync's (item, mena, idAktivity).
        /// </summary>
        public async Task<int> ZalozPoznamkuAsync(RaynetObjednavkaDetail.RaynetObjednavkaDetailItem objednavkaRayItem, int idAktivity, string mena, CancellationToken ct)
        {
            using var connection = Connection();
            await connection.OpenAsync(ct);

            string poznamkaRay = null;
            // Description holds HTML. It is converted to plain text only when present, so a
            // missing description stays null and becomes an empty value after the "Poznámka: "
            // label.
            if (objednavkaRayItem.Description != null)
            {
                poznamkaRay = PomFunk.HtmlToText(objednavkaRayItem.Description);
            }

            // CONCAT treats NULL arguments as empty strings. A missing value therefore leaves its
            // label with nothing after it, instead of turning the whole note into NULL. For
            // example, a null Unit gives the line "Jednotka: " followed directly by CR LF. The
            // labelled lines are joined with NCHAR(13)+NCHAR(10) so they display as separate
            // lines.
            var sql = @"DECLARE @Poznamka NVARCHAR(MAX) = CONCAT(
    N'Upravená cena: ', @UpravenaCena, NCHAR(13), NCHAR(10),
    N'Měna: ', @Mena, NCHAR(13), NCHAR(10),
    N'Náklady: ', @Naklady, NCHAR(13), NCHAR(10),
    N'Sazba DPH: ', @SazbaDPH, NCHAR(13), NCHAR(10),
    N'Množství: ', @Mnozstvi, NCHAR(13), NCHAR(10),
    N'Sleva %: ', @SlevaProc, NCHAR(13), NCHAR(10),
    N'Jednotka: ', @MJ, NCHAR(13), NCHAR(10),
    N'Poznámka: ', @DPoznamka
)

INSERT TabPoznKontJed(IDKontJednani, Nazev, Poznamka)
VALUES(@IDKontJednani, @Nazev, @Poznamka)
SELECT SCOPE_IDENTITY()           ";

            using var cmd = new SqlCommand(sql, connection)
            {
                CommandType = CommandType.Text
            };

            cmd.Parameters.Add(new SqlParameter("@UpravenaCena", SqlDbType.Decimal) { Value = DbNullIfNull(objednavkaRayItem.Price) });
            cmd.Parameters.Add(new SqlParameter("@Naklady", SqlDbType.Decimal) { Value = DbNullIfNull(objednavkaRayItem.Cost) }); 
            cmd.Parameters.Add(new SqlParameter("@SazbaDPH", SqlDbType.Int) { Value = DbNullIfNull(objednavkaRayItem.TaxRate) });
            cmd.Parameters.Add(new SqlParameter("@Mnozstvi", SqlDbType.Decimal) { Value = DbNullIfNull(objednavkaRayItem.Count) }); 
            cmd.Parameters.Add(new SqlParameter("@SlevaProc", SqlDbType.Decimal) { Value = DbNullIfNull(objednavkaRayItem.DiscountPercent) });
            cmd.Parameters.Add(new SqlParameter("@MJ", SqlDbType.NVarChar, (objednavkaRayItem.Unit ?? "").Length) { Value = DbNullIfNull(objednavkaRayItem.Unit) });
            cmd.Parameters.Add(new SqlParameter("@DPoznamka", SqlDbType.NVarChar, (poznamkaRay ?? "").Length) { Value = DbNullIfNull(poznamkaRay) });
            // The name parameter is limited to 50 characters, so longer Raynet item names are cut
            // to 50 when they are sent.
            cmd.Parameters.Add(new SqlParameter("@Nazev", SqlDbType.NVarChar, 50) { Value = DbNullIfNull(objednavkaRayItem.Name) });
            cmd.Parameters.Add(new SqlParameter("@IDKontJednani", SqlDbType.Int) { Value = DbNullIfNull(idAktivity) });
            cmd.Parameters.Add(new SqlParameter("@Mena", SqlDbType.NVarChar, 3) { Value = DbNullIfNull(mena) });

            var res = await cmd.ExecuteScalarAsync(ct);
            return Convert.ToInt32(NullIfDBNull_Int(res));
        }

        /// <summary>
        /// Recomputes every price field of one TabSvsSpotreba row from its stored JCBezDaniVal,
        /// quantity, VAT rate, currency and rate. It does this through hp_VypCenOZPolozek and then
        /// writes the results back. It must run after ZalozPolozkuAsync, whose returned id it
        /// takes, because that insert leaves every price except JCbezDaniVal at 0.
        /// </summary>
        public async Task PrepocetCenyPolozkyAsync(int idPolozky, CancellationToken ct)
        {
            using var connection = Connection();
            await connection.OpenAsync(ct);

            // The output variables start at 0 or NULL and are filled by the procedure. Only the
            // values loaded by the SELECT from the item and its header are real inputs. If the id
            // matches no row, that SELECT assigns nothing, the procedure still runs on the
            // defaults and the final UPDATE changes no row. VAT amounts are stored as differences,
            // so a unit price of 121 with VAT and 100 without VAT gives DPH 21. DatZmeny and
            // Zmenil record the server time and the SQL login that ran the batch.
            var sql = @"/* VSTUP / VYSTUP CEN */

DECLARE @VstupniCena INT = 4;  -- 0 = JCBezDaniVal

DECLARE @JCBezDaniKc       NUMERIC(19,6) = 0;  --naberu si níž...
DECLARE @JCSSDKc           NUMERIC(19,6) = NULL;
DECLARE @JCSDPHKc          NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @JCZadaneDPHKc     NUMERIC(19,6) = NULL;

DECLARE @CCBezDaniKc       NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @CCSSDKc           NUMERIC(19,6) = NULL;
DECLARE @CCSDPHKc          NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @CCZadaneDPHKc     NUMERIC(19,6) = NULL;

DECLARE @JCBezDaniVal      NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @JCSSDVal          NUMERIC(19,6) = NULL;
DECLARE @JCSDPHVal         NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @JCZadaneDPHVal    NUMERIC(19,6) = NULL;

DECLARE @CCBezDaniVal      NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @CCSSDVal          NUMERIC(19,6) = NULL;
DECLARE @CCSDPHVal         NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @CCZadaneDPHVal    NUMERIC(19,6) = NULL;

/* CENY PO SLEVĚ */

DECLARE @JCBezDaniKcPoS       NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @JCSSDKcPoS           NUMERIC(19,6) = NULL;
DECLARE @JCSDPHKcPoS          NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @JCZadaneDPHKcPoS     NUMERIC(19,6) = NULL;

DECLARE @CCBezDaniKcPoS       NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @CCSSDKcPoS           NUMERIC(19,6) = NULL;
DECLARE @CCSDPHKcPoS          NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @CCZadaneDPHKcPoS     NUMERIC(19,6) = NULL;

DECLARE @JCBezDaniValPoS      NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @JCSSDValPoS          NUMERIC(19,6) = NULL;
DECLARE @JCSDPHValPoS         NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @JCZadaneDPHValPoS    NUMERIC(19,6) = NULL;

DECLARE @CCBezDaniValPoS      NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @CCSSDValPoS          NUMERIC(19,6) = NULL;
DECLARE @CCSDPHValPoS         NUMERIC(19,6) = 0; --dopočítá se...
DECLARE @CCZadaneDPHValPoS    NUMERIC(19,6) = NULL;

/* SLEVY */

DECLARE @SlevaSkupZbo    NUMERIC(19,6) = 0;
DECLARE @SlevaZboKmen    NUMERIC(19,6) = 0;
DECLARE @SlevaZboSklad   NUMERIC(19,6) = 0;
DECLARE @SlevaOrg        NUMERIC(19,6) = 0;
DECLARE @SlevaSozNa      NUMERIC(19,6) = 0;
DECLARE @SlevaDokladu    NUMERIC(19,6) = 0;

/* POLOŽKA / DOKLAD */

DECLARE @CisloOrg       INT     
DECLARE @IDZboSklad     INT     
DECLARE @NastaveniSlev  INT     = 4681; -- bitová maska nastavení slev
DECLARE @DruhPohybuZbo  TINYINT = 2;

DECLARE @SazbaSD        NUMERIC(19,6) = 0;
DECLARE @SazbaDPH       NUMERIC(19,6)
DECLARE @Mnozstvi       NUMERIC(19,6)

DECLARE @Mena           NVARCHAR(3) 
DECLARE @Kurz           NUMERIC(19,6)
DECLARE @JednotkaMeny   INT 
DECLARE @KurzEuro       NUMERIC(19,6) = 0;

SELECT 
	@CisloOrg = kj.CisloOrg,
	@IDZboSklad = ss.IDZboSklad, 
	@SazbaDPH = ss.SazbaDPH,
	@Mnozstvi = ss.Mnozstvi,
	@Mena = ss.Mena,
	@Kurz = ss.Kurz,
	@JednotkaMeny = ss.JednotkaMeny,
    @JCBezDaniVal = ss.JCBezDaniVal
FROM TabSvsSpotreba ss 
INNER JOIN TabKontaktJednani kj ON kj.ID = ss.IdKonJed
WHERE ss.ID = @IdSvsSpotreba

/* NASTAVENÍ VÝPOČTU */

DECLARE @AktualizaceSlev       BIT = 1;
DECLARE @ZadavaneDPH           BIT = 0;
DECLARE @Selectem              BIT = 1;

DECLARE @Pozice                INT = 2;
DECLARE @Hranice               INT = 2;
DECLARE @ZaokrDPHvaluty        TINYINT = 0;

DECLARE @PrepocetMJSD          NUMERIC(19,6) = 1;
DECLARE @PrepocitaneMnozstvi   FLOAT = 1;

DECLARE @SlevaTermin           NUMERIC(19,6) = 0;
DECLARE @SlevaCastka           NUMERIC(19,6) = 0;
DECLARE @ZaokrDPHMalaCisla     TINYINT = 0;

DECLARE @ZpusobKurzu           TINYINT = NULL;

/* SAMOVYMĚŘENÍ */

DECLARE @SamoVyMnoKurzDPH      NUMERIC(19,6) = 0;
DECLARE @SamoVyKurzDPH         NUMERIC(19,6) = 0;
DECLARE @SamoVyMnoKurzDPHHM    NUMERIC(19,6) = 0;
DECLARE @SamoVyKurzDPHHM       NUMERIC(19,6) = 0;

DECLARE @SamoVySazbaDPH        NUMERIC(5,2) = NULL;
DECLARE @SamoVyMenaDPH         NVARCHAR(3) = NULL;
DECLARE @SamoVyMenaDPHHM       NVARCHAR(3) = NULL;

DECLARE @SamoVyDPHZaklad       NUMERIC(19,6) = NULL;
DECLARE @SamoVyDPHCastka       NUMERIC(19,6) = NULL;
DECLARE @SamoVyDPHZakladHM     NUMERIC(19,6) = NULL;
DECLARE @SamoVyDPHCastkaHM     NUMERIC(19,6) = NULL;

DECLARE @KoeficientDPH         BIT = NULL;
DECLARE @SamoVyDPHRucneZadano  BIT = 0;
DECLARE @RezimKurzuDPHFaktur   INT = 0;

DECLARE @Nakup BIT = 0;

/* defaulty procedury */

DECLARE @DatumZrusKoefDPH DATETIME = NULL;
DECLARE @DatumRozhodne    DATETIME = NULL;
DECLARE @ZemeDPH          NVARCHAR(3) = NULL;

DECLARE @SlevaMnozstviAbsolutne BIT = 0;
DECLARE @SlevyBezRecykl          BIT = NULL;
DECLARE @Recykl                  NUMERIC(19,6) = NULL;

/* VOLÁNÍ */

EXEC dbo.hp_VypCenOZPolozek
    @VstupniCena             = @VstupniCena,

    @JCBezDaniKc             = @JCBezDaniKc OUTPUT,
    @JCSSDKc                 = @JCSSDKc OUTPUT,
    @JCSDPHKc                = @JCSDPHKc OUTPUT,
    @JCZadaneDPHKc           = @JCZadaneDPHKc OUTPUT,

    @CCBezDaniKc             = @CCBezDaniKc OUTPUT,
    @CCSSDKc                 = @CCSSDKc OUTPUT,
    @CCSDPHKc                = @CCSDPHKc OUTPUT,
    @CCZadaneDPHKc           = @CCZadaneDPHKc OUTPUT,

    @JCBezDaniVal            = @JCBezDaniVal OUTPUT,
    @JCSSDVal                = @JCSSDVal OUTPUT,
    @JCSDPHVal               = @JCSDPHVal OUTPUT,
    @JCZadaneDPHVal          = @JCZadaneDPHVal OUTPUT,

    @CCBezDaniVal            = @CCBezDaniVal OUTPUT,
    @CCSSDVal                = @CCSSDVal OUTPUT,
    @CCSDPHVal               = @CCSDPHVal OUTPUT,
    @CCZadaneDPHVal          = @CCZadaneDPHVal OUTPUT,

    @JCBezDaniKcPoS          = @JCBezDaniKcPoS OUTPUT,
    @JCSSDKcPoS              = @JCSSDKcPoS OUTPUT,
    @JCSDPHKcPoS             = @JCSDPHKcPoS OUTPUT,
    @JCZadaneDPHKcPoS        = @JCZadaneDPHKcPoS OUTPUT,

    @CCBezDaniKcPoS          = @CCBezDaniKcPoS OUTPUT,
    @CCSSDKcPoS              = @CCSSDKcPoS OUTPUT,
    @CCSDPHKcPoS             = @CCSDPHKcPoS OUTPUT,
    @CCZadaneDPHKcPoS        = @CCZadaneDPHKcPoS OUTPUT,

    @JCBezDaniValPoS         = @JCBezDaniValPoS OUTPUT,
    @JCSSDValPoS             = @JCSSDValPoS OUTPUT,
    @JCSDPHValPoS            = @JCSDPHValPoS OUTPUT,
    @JCZadaneDPHValPoS       = @JCZadaneDPHValPoS OUTPUT,

    @CCBezDaniValPoS         = @CCBezDaniValPoS OUTPUT,
    @CCSSDValPoS             = @CCSSDValPoS OUTPUT,
    @CCSDPHValPoS            = @CCSDPHValPoS OUTPUT,
    @CCZadaneDPHValPoS       = @CCZadaneDPHValPoS OUTPUT,

    @SlevaSkupZbo            = @SlevaSkupZbo OUTPUT,
    @SlevaZboKmen            = @SlevaZboKmen OUTPUT,
    @SlevaZboSklad           = @SlevaZboSklad OUTPUT,
    @SlevaOrg                = @SlevaOrg OUTPUT,
    @SlevaSozNa              = @SlevaSozNa OUTPUT,

    @SlevaDokladu            = @SlevaDokladu,

    @CisloOrg                = @CisloOrg,
    @IDZboSklad              = @IDZboSklad,
    @NastaveniSlev           = @NastaveniSlev,
    @DruhPohybuZbo           = @DruhPohybuZbo,

    @SazbaSD                 = @SazbaSD,
    @SazbaDPH                = @SazbaDPH OUTPUT,
    @Mnozstvi                = @Mnozstvi,

    @Mena                    = @Mena,
    @Kurz                    = @Kurz,
    @JednotkaMeny            = @JednotkaMeny,
    @KurzEuro                = @KurzEuro,

    @AktualizaceSlev         = @AktualizaceSlev,
    @ZadavaneDPH             = @ZadavaneDPH,
    @Selectem                = @Selectem,

    @Pozice                  = @Pozice,
    @Hranice                 = @Hranice,
    @ZaokrDPHvaluty          = @ZaokrDPHvaluty,

    @PrepocetMJSD            = @PrepocetMJSD,
    @PrepocitaneMnozstvi     = @PrepocitaneMnozstvi,

    @SlevaTermin             = @SlevaTermin,
    @SlevaCastka             = @SlevaCastka,
    @ZaokrDPHMalaCisla       = @ZaokrDPHMalaCisla,
    @ZpusobKurzu             = @ZpusobKurzu,

    @SamoVyMnoKurzDPH        = @SamoVyMnoKurzDPH,
    @SamoVyKurzDPH           = @SamoVyKurzDPH,
    @SamoVyMnoKurzDPHHM      = @SamoVyMnoKurzDPHHM,
    @SamoVyKurzDPHHM         = @SamoVyKurzDPHHM,

    @SamoVySazbaDPH          = @SamoVySazbaDPH,
    @SamoVyMenaDPH           = @SamoVyMenaDPH,
    @SamoVyMenaDPHHM         = @SamoVyMenaDPHHM,

    @SamoVyDPHZaklad         = @SamoVyDPHZaklad OUTPUT,
    @SamoVyDPHCastka         = @SamoVyDPHCastka OUTPUT,
    @SamoVyDPHZakladHM       = @SamoVyDPHZakladHM OUTPUT,
    @SamoVyDPHCastkaHM       = @SamoVyDPHCastkaHM OUTPUT,

    @KoeficientDPH           = @KoeficientDPH,
    @SamoVyDPHRucneZadano    = @SamoVyDPHRucneZadano OUTPUT,
    @RezimKurzuDPHFaktur     = @RezimKurzuDPHFaktur,

    @Nakup                   = @Nakup,

    @DatumZrusKoefDPH        = @DatumZrusKoefDPH,
    @DatumRozhodne           = @DatumRozhodne,
    @ZemeDPH                 = @ZemeDPH,

    @SlevaMnozstviAbsolutne  = @SlevaMnozstviAbsolutne,
    @SlevyBezRecykl          = @SlevyBezRecykl,
    @Recykl                  = @Recykl;

/* UPDATE POLOŽKY */

DECLARE @DatZmeny DATETIME = GETDATE();
DECLARE @Zmenil NVARCHAR(128) = SUSER_SNAME();
/*DECLARE @BlokovaniEditoru SMALLINT = NULL;*/

UPDATE TabSvsSpotreba
SET
    DPH              = @JCSDPHKc - @JCSSDKc,
    DPHCelkem        = @CCSDPHKc - @CCSSDKc,

    JCbezDani        = @JCBezDaniKc,
    JCsDPH           = @JCSDPHKc,
    CCbezDani        = @CCBezDaniKc,
    CCsDPH           = @CCSDPHKc,

    JCbezDaniPoS     = @JCBezDaniKcPoS,
    CCbezDaniPoS     = @CCBezDaniKcPoS,

    JCbezDaniValPoS  = @JCBezDaniValPoS,
    CCbezDaniValPoS  = @CCBezDaniValPoS,

    JCbezDaniVal     = @JCBezDaniVal,
    JCsDPHVal        = @JCSDPHVal,
    CCbezDaniVal     = @CCBezDaniVal,
    CCsDPHVal        = @CCSDPHVal,

    JCsDPHPoS        = @JCSDPHKcPoS,
    CCsDPHPoS        = @CCSDPHKcPoS,

    JCsDPHValPoS     = @JCSDPHValPoS,
    CCsDPHValPoS     = @CCSDPHValPoS,

    DatZmeny         = @DatZmeny,
    Zmenil           = @Zmenil
    /*BlokovaniEditoru = @BlokovaniEditoru*/
WHERE ID = @IdSvsSpotreba;";

            using var cmd = new SqlCommand(sql, connection)
            {
                CommandType = CommandType.Text
            };

            // This is the TabSvsSpotreba id returned by ZalozPolozkuAsync. It is used both to load
            // the inputs and as the UPDATE key.
            cmd.Parameters.Add(new SqlParameter("@IdSvsSpotreba", SqlDbType.Int) { Value = idPolozky });

            // Any rows the batch returns are discarded; the method only needs the UPDATE to take
            // effect.
            await cmd.ExecuteNonQueryAsync(ct);
        }

        #endregion

        #region Došlá Objednávka
        /// <summary>
        /// Loads received-order headers that still lack a Raynet sales-order id. Headers without an
        /// EXT row also qualify, because the LEFT JOIN gives NULL. The configuration table is
        /// joined with ON 1=1, so it must hold exactly one row: with none, nothing is returned, and
        /// with two, every header appears twice. The owner is the Raynet account of the
        /// organization's responsible employee when NastaveniVlastnika is 0; otherwise it is the
        /// configured default owner. Dapper maps the result columns by name onto ObjednavkaBase.
        /// </summary>
        public async Task<List<ObjednavkaBase>> NactiHlavicky_DoslaObjednavkaAsync(CancellationToken ct)
        {
            using var connection = Connection();
            await connection.OpenAsync(ct);

            var param = new
            {
                ChytatZmenyOd = _globalSetting.ChytatZmenyOd
            };

            // Organization joins are LEFT here, so an order without an organization or an
            // organization EXT row still comes back, with a null RaynetCompanyId. Only the alias
            // names are interpolated into the text; the date limit is passed as the @ChytatZmenyOd
            // parameter.
            var sql = $@"SELECT 
    do.ID,
    do.ParovaciZnak,
	DatumPripadu = do.DatumPripadu,
	RaynetCompanyId = coe._RaynetCompanyId,
	do.Mena,
	do.Kurz,
	do.SumaValBezDPH,
    RaynetOwnerId = ISNULL(cze._RaynetUserAccountId, k.VychoziOwnerId),
    RaynetSalesOrderStatusId = k.Objednavky_Export_SalesOrderStatusId,
    RaynetBusinessCaseTypeId = k.Objednavky_Export_BusinessCaseTypeId,                    
    RaynetSalesOrderCategoryId = k.Objednavky_Export_SalesOrderCategoryId,
    RaynetBusinessCasePhaseId = k.Objednavky_Export_BusinessCasePhaseId,
    RaynetBusinessCaseCategoryId = k.Objednavky_Export_BusinessCaseCategoryId,
    PravdepodVyhryOP = k.Objednavky_Export_PravdepodVyhryOP
FROM TabDosleObjH02 do
LEFT JOIN TabDosleObjH02_EXT doe ON doe.ID = do.ID
INNER JOIN GTabRaynetKonektor_Konfigurace k ON 1=1
INNER JOIN TabDosleObjRada dora ON dora.Rada = do.Rada
LEFT JOIN TabDosleObjRada_EXT dorae ON dorae.ID = dora.ID
LEFT JOIN TabCisOrg co ON co.CisloOrg = do.CisloOrg
LEFT JOIN TabCisOrg_EXT coe ON coe.ID = co.ID 
LEFT JOIN TabCisZam_EXT cze ON (cze.ID = co.OdpOs AND k.Objednavky_Export_NastaveniVlastnika = 0)
WHERE doe._RaynetSalesOrderId IS NULL
{PodminkaRozsahu("do", "doe", "dorae")}";

            var result = await SqlMapper.QueryAsync<ObjednavkaBase>(connection, new CommandDefinition(sql, param, flags: CommandFlags.Buffered, cancellationToken: ct));
            return result.ToList();
        }

        /// <summary>
        /// Loads the lines of every pending received order in one query. IdHlava lets the caller
        /// attach each line to its header from NactiHlavicky_DoslaObjednavkaAsync. The header
        /// filter is the same as there, so both lists cover the same orders. Lines whose stock card
        /// or product EXT row is missing are dropped by the inner joins. RaynetProductId can still
        /// be null when the EXT row exists without that value.
        /// </summary>
        public async Task<List<PolozkaObjednavkyBase>> NactiPolozky_DoslaObjednavkaAsync(CancellationToken ct)
        {
            using var connection = Connection();
            await connection.OpenAsync(ct);

            var param = new
            {
                ChytatZmenyOd = _globalSetting.ChytatZmenyOd
            };

            var sql = @"SELECT 
	dor.ID,
	dor.IdHlava,
	dor.Mnozstvi,
	dor.MJ,
	dor.JCbezDaniVal,
	dor.SazbaDPH,
    RaynetProductId = kze._RaynetProductId
FROM TabDosleObjH02 do
LEFT JOIN TabDosleObjH02_EXT doe ON doe.ID = do.ID
INNER JOIN GTabRaynetKonektor_Konfigurace k ON 1=1
INNER JOIN TabDosleObjRada dora ON dora.Rada = do.Rada
LEFT JOIN TabDosleObjRada_EXT dorae ON dorae.ID = dora.ID
INNER JOIN TabDosleObjR02 dor ON dor.IdHlava = do.ID
INNER JOIN TabStavSkladu ss ON ss.ID = dor.IDZboSklad
INNER JOIN TabKmenZbozi_EXT kze ON kze.ID = ss.IDKmenZbozi
WHERE doe._RaynetSalesOrderId IS NULL
" + PodminkaRozsahu("do", "doe", "dorae");

            var result = await SqlMapper.QueryAsync<PolozkaObjednavkyBase>(connection, new CommandDefinition(sql, param, flags: CommandFlags.Buffered, cancellationToken: ct));
            return result.ToList();
        }

        /// <summary>
        /// Fills the user-defined attributes of the loaded headers from TabDosleObjH02 using the
        /// given mapping.
        /// </summary>
        public async Task PridejUzivSloupce_DoslaObjednavkaAsync(List<ObjednavkaBase> lZaznamy, List<MapovaniUzivAtributu> mapovani, CancellationToken ct)
        {
            await PridejUzivSloupceAsync(lZaznamy, "TabDosleObjH02", mapovani, ct);
        }

        /// <summary>
        /// Links a received order to its Raynet sales order. After this, the IS NULL filter in both
        /// read queries excludes the order from later runs.
        /// </summary>
        public async Task UpdateRaynetId_DoslaObjednavkaAsync(int salesOrderId, int idObjednavka, CancellationToken ct)
        {
            using var connection = Connection();
            await connection.OpenAsync(ct);

            //použít Upsert
            var sql = @"UPDATE TabDosleObjH02_EXT SET _RaynetSalesOrderId = @_RaynetSalesOrderId WHERE ID = @ID
IF @@ROWCOUNT = 0
    INSERT TabDosleObjH02_EXT (ID, _RaynetSalesOrderId) VALUES(@ID, @_RaynetSalesOrderId)";

            // The UPDATE runs first, and @@ROWCOUNT 0 means the order had no EXT row yet. Only
            // then is a row inserted, so each order keeps at most one EXT row from this path.
            using var cmd = new SqlCommand(sql, connection)
            {
                CommandType = CommandType.Text
            };

            cmd.Parameters.Add(new SqlParameter("@_RaynetSalesOrderId", SqlDbType.Int) { Value = salesOrderId });
            cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int) { Value = idObjednavka });

            await cmd.ExecuteNonQueryAsync(ct);
        }

        #endregion

        #region Expediční Příkaz
        /// <summary>
        /// Works like the received-order read but on TabDokladyZbozi, limited to DruhPohybuZbo 9,
        /// with DatPorizeni reported as DatumPripadu. Here the organization and its EXT row are
        /// INNER joined, so documents without a linked organization are never exported. The
        /// document series is matched on both RadaDokladu and DruhPohybuZbo, and its EXT row
        /// carries the export flag used by mode 1 of PodminkaRozsahu.
        /// </summary>
        public async Task<List<ObjednavkaBase>> NactiHlavicky_ExpedicniPrikazAsync(CancellationToken ct)
        {
            using var connection = Connection();
            await connection.OpenAsync(ct);

            var param = new
            {
                ChytatZmenyOd = _globalSetting.ChytatZmenyOd
            };

            var sql = $@"SELECT 
    dz.ID,
    dz.ParovaciZnak,
    DatumPripadu = dz.DatPorizeni,
    RaynetCompanyId = coe._RaynetCompanyId,
    dz.Mena,
    dz.Kurz,
    dz.SumaValBezDPH,
    RaynetOwnerId = ISNULL(cze._RaynetUserAccountId, k.VychoziOwnerId),
    RaynetSalesOrderStatusId = k.Objednavky_Export_SalesOrderStatusId,
    RaynetBusinessCaseTypeId = k.Objednavky_Export_BusinessCaseTypeId,                    
    RaynetSalesOrderCategoryId = k.Objednavky_Export_SalesOrderCategoryId,
    RaynetBusinessCasePhaseId = k.Objednavky_Export_BusinessCasePhaseId,
    RaynetBusinessCaseCategoryId = k.Objednavky_Export_BusinessCaseCategoryId,
    PravdepodVyhryOP = k.Objednavky_Export_PravdepodVyhryOP
FROM TabDokladyZbozi dz
LEFT JOIN TabDokladyZbozi_EXT dze ON dze.ID = dz.ID
INNER JOIN GTabRaynetKonektor_Konfigurace k ON 1=1
INNER JOIN TabDruhDokZbo ddz ON (ddz.RadaDokladu = dz.RadaDokladu AND ddz.DruhPohybuZbo = dz.DruhPohybuZbo)
LEFT JOIN TabDruhDokZbo_EXT ddze ON ddze.ID = ddz.ID
INNER JOIN TabCisOrg co ON co.CisloOrg = dz.CisloOrg
INNER JOIN TabCisOrg_EXT coe ON coe.ID = co.ID
LEFT JOIN TabCisZam_EXT cze ON (cze.ID = co.OdpOs AND k.Objednavky_Export_NastaveniVlastnika = 0)
WHERE dz.DruhPohybuZbo = 9 AND dze._RaynetSalesOrderId IS NULL                    
{PodminkaRozsahu("dz", "dze", "ddze")}";

            var result = await SqlMapper.QueryAsync<ObjednavkaBase>(connection, new CommandDefinition(sql, param, flags: CommandFlags.Buffered, cancellationToken: ct));
            return result.ToList();
        }

        public async Task<List<PolozkaObjednavkyBase>> NactiPolozky_ExpedicniPrikazAsync(CancellationToken ct)
        {
            using var connection = Connection();
            await connection.OpenAsync(ct);

            var param = new
            {
                ChytatZmenyOd = _globalSetting.ChytatZmenyOd
            };

            // IdDoklad is renamed to IdHlava so these rows map onto the same PolozkaObjednavkyBase
            // shape as received-order lines. The caller can then pair them with headers the same
            // way.
            var sql = @"SELECT 
   	pz.ID,
   	IdHlava = pz.IdDoklad,
   	pz.Mnozstvi,
   	pz.MJ,
   	pz.JCbezDaniVal,
   	pz.SazbaDPH,
    RaynetProductId = kze._RaynetProductId
FROM TabDokladyZbozi dz
LEFT JOIN TabDokladyZbozi_EXT dze ON dze.ID = dz.ID
INNER JOIN GTabRaynetKonektor_Konfigurace k ON 1=1
INNER JOIN TabDruhDokZbo ddz ON (ddz.RadaDokladu = dz.RadaDokladu AND ddz.DruhPohybuZbo = dz.DruhPohybuZbo)
LEFT JOIN TabDruhDokZbo_EXT ddze ON ddze.ID = ddz.ID
INNER JOIN TabPohybyZbozi pz ON pz.IdDoklad = dz.ID
INNER JOIN TabStavSkladu ss ON ss.ID = pz.IDZboSklad
INNER JOIN TabKmenZbozi_EXT kze ON kze.ID = ss.IDKmenZbozi
WHERE dz.DruhPohybuZbo = 9 AND dze._RaynetSalesOrderId IS NULL            
" + PodminkaRozsahu("dz", "dze", "ddze");

            var result = await SqlMapper.QueryAsync<PolozkaObjednavkyBase>(connection, new CommandDefinition(sql, param, flags: CommandFlags.Buffered, cancellationToken: ct));
            return result.ToList();
        }

        /// <summary>
        /// Fills the user-defined attributes of the loaded documents from TabDokladyZbozi using the
        /// given mapping.
        /// </summary>
        public async Task PridejUzivSloupce_ExpedicniPrikazAsync(List<ObjednavkaBase> lZaznamy, List<MapovaniUzivAtributu> mapovani, CancellationToken ct)
        {
            await PridejUzivSloupceAsync(lZaznamy, "TabDokladyZbozi", mapovani, ct);
        }

        /// <summary>
        /// Same upsert as for received orders, but on TabDokladyZbozi_EXT. Once written, the
        /// document is skipped by NactiHlavicky_ExpedicniPrikazAsync and
        /// NactiPolozky_ExpedicniPrikazAsync.
        /// </summary>
        public async Task UpdateRaynetId_ExpedicniPrikazAsync(int salesOrderId, int idObjednavka, CancellationToken ct)
        {
            using var connection = Connection();
            await connection.OpenAsync(ct);

            //použít Upsert
            var sql = @"UPDATE TabDokladyZbozi_EXT SET _RaynetSalesOrderId = @_RaynetSalesOrderId WHERE ID = @ID
IF @@ROWCOUNT = 0
    INSERT TabDokladyZbozi_EXT (ID, _RaynetSalesOrderId) VALUES(@ID, @_RaynetSalesOrderId)";

            using var cmd = new SqlCommand(sql, connection)
            {
                CommandType = CommandType.Text
            };

            cmd.Parameters.Add(new SqlParameter("@_RaynetSalesOrderId", SqlDbType.Int) { Value = salesOrderId });
            cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int) { Value = idObjednavka });

            await cmd.ExecuteNonQueryAsync(ct);
        }
        #endregion

        #region Helper metody


        private static string PodminkaRozsahu(string aliasHlavicky, string aliasHlavickyExt, string aliasRadyExt)
        {
            return $@"AND ((k.Objednavky_Export_RozsahSynchronizace = 0 AND {aliasHlavicky}.DatPorizeni >= @ChytatZmenyOd) OR 
   	(k.Objednavky_Export_RozsahSynchronizace = 1 AND {aliasRadyExt}._RaynetExportovat = 1 AND {aliasHlavicky}.DatPorizeni >= @ChytatZmenyOd) OR 
   	(k.Objednavky_Export_RozsahSynchronizace = 2 AND {aliasHlavickyExt}._RaynetExportovat = 1))";
        }


        #endregion
    }

}
