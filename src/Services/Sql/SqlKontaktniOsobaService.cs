/*
 * Reads and writes contact persons in a SQL Server database (TabCisKOs with its _EXT table,
 * TabKontakty and TabVztahOrgKOs) so they can be matched with Raynet persons, companies and owners
 * through the _Raynet* columns. Each public method opens its own connection from the base class's
 * Connection() and sends one or more T-SQL batches, either through SqlCommand or through Dapper.
 * UpsertAsync writes an incoming person in one transaction, and NactiAsync and
 * NactiZaznamByRaynetIdAsync read persons back with the same set of derived columns. The remaining
 * methods delete a person, set a Raynet id or primary relation, or find Raynet ids with no match,
 * and only the readonly fields are shared between calls.
 */
using System.Data;
using Dapper;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.KontaktniOsoba;
using Evsalix.RaynetKonektor.Models.Settings;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using static Evsalix.RaynetKonektor.Services.MapovaniUzivAtributuService;

namespace Evsalix.RaynetKonektor.Services.Sql;

public class SqlKontaktniOsobaService : SqlBaseService
{
    private readonly ILogger<SqlKontaktniOsobaService> _logger;
    private const Entita _entita = Entita.KontaktniOsoba; // kvůli mapovací tabulce pro uživ. sloupce
    /// <summary>
    /// Main table name passed to the base helpers that load user columns and build the change-log
    /// filter.
    /// </summary>
    private const string _hlavniTabulka = "TabCisKOs"; // kvůli mapovací tabulce pro uživ. sloupce
    /// <summary>
    /// Qualified table.column names handed to VytvorWhereProZajmoveAtributyLogu in NactiAsync,
    /// together with the user-column mapping.
    /// </summary>
    private readonly List<string> _lAtributyStandart; // atributy které KO zajímají

    public SqlKontaktniOsobaService(IOptions<DatabaseSettings> optionsD, ILogger<SqlKontaktniOsobaService> logger, IOptions<GlobalSettings> optionsG) : base(optionsD, optionsG)
    {
        _lAtributyStandart = new List<string>
        {
            "TabCisKOs.ID",
            "TabCisKOs.Jmeno",
            "TabCisKOs.Prijmeni",
            "TabCisKOs_EXT._RaynetPersonId",
            "TabCisKOs_EXT._RaynetOwnerId",
            "TabKontakty.Spojeni",
            "TabVztahOrgKOs.IDCisKOs",
            "TabVztahOrgKOs_EXT._RaynetPrimary"
        };
        _logger = logger;
    }

    /// <summary>
    /// Aktualizuje raynetPersonId v sekundární tabulce na staré straně
    /// </summary>
    public async Task UpdateRaynetIdAsync(int personId, int idKontOs, CancellationToken ct)
    {
        // The connection is disposed when the method returns because of await using, and the same
        // applies in every method below.
        await using var connection = Connection();
        await connection.OpenAsync(ct);

        // UPDATE, pokud se nevykoná pak insert
        const string sql = @"UPDATE TabCisKOs_EXT SET _RaynetPersonId = @_RaynetPersonId WHERE ID = @ID
IF @@ROWCOUNT = 0
    INSERT TabCisKOs_EXT (ID, _RaynetPersonId) VALUES(@ID, @_RaynetPersonId)";

        // The EXT row may not exist yet, so the batch updates first and inserts only when
        // @@ROWCOUNT is 0; for ID 5 with no EXT row, one row (5, personId) is inserted.
        var cmd = new SqlCommand(sql, connection) { CommandType = CommandType.Text };
        await using (cmd)
        {
            cmd.Parameters.Add(new SqlParameter("@_RaynetPersonId", SqlDbType.Int) { Value = personId });
            cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int) { Value = idKontOs });

            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Vrací Helios IDKOs pokud je upsert, jinak null pokud je delete
    /// </summary>
    public async Task<int?> UpsertAsync(KontaktniOsobaBase kontaktniOsoba, List<MapovaniUzivAtributu> mapovani, CancellationToken ct)
    {
        await using var connection = Connection();
        await connection.OpenAsync(ct);

        // Company ids are ints joined straight into the SQL text, so [10, 20] becomes
        // "VALUES(10),(20)". With an empty list @TabCompanyIds stays empty and the later DELETE
        // removes every Raynet-linked organization relation of the person, because NOT IN over an
        // empty set is true.
        var sqlInsertCompanyIds = "";
        if (kontaktniOsoba.RaynetCompanyIds_l.Count > 0)
        {
            sqlInsertCompanyIds = "INSERT @TabCompanyIds(_RaynetCompanyId)\r\nVALUES"
                           + string.Join(',', kontaktniOsoba.RaynetCompanyIds_l.Select(x => $"({x})"));
        }

        // The person is found by _RaynetPersonId, and each Raynet company id is resolved to a
        // Helios organization through TabCisOrg_EXT. If any company stays unresolved, RAISERROR
        // with severity 16 stops the batch before the transaction starts, and ExecuteScalarAsync
        // throws. A new person gets its number from hp_NajdiPrvniVolny and placeholder empty
        // strings, with BlokovaniEditoru set to the connector user. The following UPDATE clears
        // BlokovaniEditoru to NULL only when @JeNovyZaznam is 1.
        string sql = @"DECLARE @IdKO INT, @IdOrg INT, @IdEmail INT, @IdMobil INT, @IdVztahOrgKOs INT
		, @IdKontakt INT, @JeNovyZaznam BIT = 0
DECLARE @TabCompanyIds TABLE (_RaynetCompanyId INT, IdOrgHelios INT) 
" + sqlInsertCompanyIds + @"
SELECT @IdKO = cko.ID
FROM TabCisKOs_EXT ckoe
INNER JOIN TabCisKOs cko ON cko.ID = ckoe.ID
WHERE _RaynetPersonId = @_RaynetPersonId                    

UPDATE t
SET IdOrgHelios = coe.Id
FROM @TabCompanyIds t
INNER JOIN TabCisOrg_EXT coe ON coe._RaynetCompanyId = t._RaynetCompanyId

IF EXISTS(SELECT * FROM @TabCompanyIds t WHERE IdOrgHelios IS NULL)
BEGIN
    RAISERROR(N'Některé organizace nenalezeny.', 16, 1)
    RETURN
END

SET @IdEmail = 
	(
   	    SELECT TOP 1 k.ID
   	    FROM TabKontakty k
   	    WHERE k.IDCisKOs = @IdKO AND k.Druh = 6 AND Kam = 0 AND k.IDVztahKOsOrg IS NULL
   	    ORDER BY k.Prednastaveno DESC, k.ID DESC
    )

SET @IdMobil = 
	(
   	    SELECT TOP 1 k.ID
   	    FROM TabKontakty k
   	    WHERE k.IDCisKOs = @IdKO AND k.Druh = 2 AND Kam = 0 AND k.IDVztahKOsOrg IS NULL
   	    ORDER BY k.Prednastaveno DESC, k.ID DESC
    )

BEGIN TRY
BEGIN TRANSACTION

-- Kontaktní osoba
IF @IdKO IS NULL
BEGIN
	DECLARE @Cislo INT
	EXEC @Cislo = dbo.hp_NajdiPrvniVolny N'TabCisKOs', N'Cislo', 1, 999999, N'', 1, 1
	INSERT INTO TabCisKOs (Cislo, Prijmeni, RodnePrijmeni, TitulPred, TitulZa, RodneCislo, MistoNarozeni, Ulice, Misto, Narodnost, CisloOP, CisloPasu, BlokovaniEditoru)
	VALUES (@Cislo, '', '', '', '', '', '', '', '', '', '', '', @IdUzivKonektoru)
	SET @IdKO = SCOPE_IDENTITY()

    INSERT INTO TabVztahOrgKOs(IDOrg, IDCisKOs)
    SELECT IdOrgHelios, @IdKO
    FROM @TabCompanyIds

    SET @JeNovyZaznam = 1
END

UPDATE TabCisKOs
SET Jmeno = @Jmeno,
	Prijmeni = @Prijmeni,
	Zmenil = SUSER_SNAME(),
	DatZmeny = GETDATE(),
	BlokovaniEditoru = IIF(@JeNovyZaznam = 1, NULL, BlokovaniEditoru)
WHERE ID = @IdKO

IF NOT EXISTS(SELECT * FROM TabCisKOs_EXT WHERE ID = @IdKO)                    
    INSERT TabCisKOs_EXT (ID) VALUES(@IdKO)

UPDATE TabCisKOs_EXT 
    SET _RaynetOwnerId = @_RaynetOwnerId,
        _RaynetPersonId = @_RaynetPersonId
        " + kontaktniOsoba.UzivSloupceToUpdateDB(true) + @"
    WHERE ID = @IdKO 

-- Email	
IF @IdEmail IS NULL AND ISNULL(@DEmail, N'') <> N''
BEGIN
	INSERT TabKontakty(IDCisKOs, Prednastaveno, Druh, Kam, Spojeni)
	VALUES(@IdKO, 1, 6, 0, @DEmail)
END
ELSE
BEGIN
	IF ISNULL(@DEmail, N'') = N'' 
		DELETE TabKontakty WHERE ID = @IdEmail
	ELSE
		UPDATE TabKontakty SET Spojeni = @DEmail WHERE ID = @IdEmail
END

-- Mobil	
IF @IdMobil IS NULL AND ISNULL(@DMobil, N'') <> N''
BEGIN
	INSERT TabKontakty(IDCisKOs, Prednastaveno, Druh, Kam, Spojeni)
	VALUES(@IdKO, 1, 2, 0, @DMobil)
END
ELSE
BEGIN
	IF ISNULL(@DMobil, N'') = N'' 
		DELETE TabKontakty WHERE ID = @IdMobil
	ELSE
		UPDATE TabKontakty SET Spojeni = @DMobil WHERE ID = @IdMobil
END

 -- Organizace
DELETE voko
FROM TabVztahOrgKOs voko
INNER JOIN TabCisOrg_EXT coe ON (coe.ID = voko.IDOrg AND coe._RaynetCompanyId IS NOT NULL)
WHERE voko.IDCisKOs = @IdKO AND voko.IDOrg NOT IN(SELECT IdOrgHelios FROM @TabCompanyIds)

INSERT INTO TabVztahOrgKOs(IDOrg, IDCisKOs)
SELECT IdOrgHelios, @IdKO
FROM @TabCompanyIds t
WHERE NOT EXISTS(SELECT * FROM TabVztahOrgKOs voko WHERE voko.IDOrg = t.IdOrgHelios AND voko.IDCisKOs = @IdKO)

-- primární vazba
SET @IdVztahOrgKOs = (SELECT voko.ID
                        FROM TabCisOrg_EXT coe
                        INNER JOIN TabVztahOrgKOs voko ON(voko.IDCisKOs = @IdKO AND voko.IDOrg = coe.ID)
                        WHERE coe._RaynetCompanyId = @_RaynetPrimaryRelationshipCompanyId)

IF @IdVztahOrgKOs IS NOT NULL
BEGIN
    UPDATE vokoe SET _RaynetPrimary = 0 FROM TabVztahOrgKOs_EXT vokoe INNER JOIN TabVztahOrgKOs voko ON voko.ID = vokoe.ID WHERE voko.IDCisKOs = @IdKO AND voko.ID <> @IdVztahOrgKOs
    UPDATE TabVztahOrgKOs_EXT SET _RaynetPrimary = 1 WHERE ID = @IdVztahOrgKOs
    IF @@ROWCOUNT = 0
        INSERT TabVztahOrgKOs_EXT (ID, _RaynetPrimary) VALUES(@IdVztahOrgKOs, 1)
END

COMMIT TRANSACTION
END TRY
BEGIN CATCH  
   	IF @@TRANCOUNT <> 0
      		ROLLBACK TRANSACTION;
   	;THROW;
END CATCH


SELECT @IdKO";

        // For email (Druh 6) and mobile (Druh 2), the batch inserts when no contact exists and the
        // value is non-empty, deletes when the value is empty and updates otherwise. With no
        // contact and an empty value it reaches DELETE WHERE ID = NULL, which removes nothing. The
        // primary flag moves only when @_RaynetPrimaryRelationshipCompanyId matches a linked
        // organization. Any error inside TRY rolls back and is rethrown by THROW.
        await using var cmd = new SqlCommand(sql, connection) { CommandType = CommandType.Text };
        cmd.Parameters.Add(new SqlParameter("@Jmeno", SqlDbType.NVarChar) { Value = DbNullIfNull(kontaktniOsoba.Jmeno) });
        cmd.Parameters.Add(new SqlParameter("@Prijmeni", SqlDbType.NVarChar) { Value = DbNullIfNull(kontaktniOsoba.Prijmeni) });
        cmd.Parameters.Add(new SqlParameter("@DEmail", SqlDbType.NVarChar) { Value = DbNullIfNull(kontaktniOsoba.SpojeniEmail) });
        cmd.Parameters.Add(new SqlParameter("@DMobil", SqlDbType.NVarChar) { Value = DbNullIfNull(kontaktniOsoba.SpojeniMobil) });
        cmd.Parameters.Add(new SqlParameter("@_RaynetPersonId", SqlDbType.Int) { Value = DbNullIfNull(kontaktniOsoba.RaynetPersonId) });
        cmd.Parameters.Add(new SqlParameter("@_RaynetOwnerId", SqlDbType.Int) { Value = DbNullIfNull(kontaktniOsoba.RaynetOwnerId) });
        cmd.Parameters.Add(new SqlParameter("@_RaynetPrimaryRelationshipCompanyId", SqlDbType.Int) { Value = DbNullIfNull(kontaktniOsoba.RaynetPrimaryRelationshipCompanyId) });
        // Written into BlokovaniEditoru when the batch creates a new person.
        cmd.Parameters.Add(new SqlParameter("@IdUzivKonektoru", SqlDbType.Int) { Value = _globalSetting.IdUzivKonektoru });

        // Adds one parameter named "@" plus the key for each UzivSloupce entry, for the SQL
        // fragment that UzivSloupceToUpdateDB appends to the EXT update.
        foreach (var item in kontaktniOsoba.UzivSloupce)
        {
            // The type comes from the first mapping entry whose SystemovyHelios equals the key,
            // converted by DBPrevod, and First() throws InvalidOperationException when the key has
            // no mapping entry.
            cmd.Parameters.Add(new SqlParameter("@" + item.Key, DBPrevod(mapovani.Where(x => x.SystemovyHelios == item.Key).Select(x => x.DatTypHelios).First()))
                { Value = DbNullIfNull(item.Value) });
        }

        // The scalar is the final SELECT @IdKO, the ID of the inserted or updated person.
        return NullIfDBNull_Int(await cmd.ExecuteScalarAsync(ct));
    }

    //------------------------------------------------------------------------------------------------------------------
    public async Task<List<KontaktniOsobaDB>> NactiAsync(int idProbihajiciBeh, bool jeServis, List<MapovaniUzivAtributu> mapovani, CancellationToken ct)
    {
        // Base query over all persons with JeNovaVetaEditor = 0, always JeDelete = 0.
        // RaynetCompanyIds_s is a comma-joined list of linked Raynet company ids, or NULL when
        // there are none. RaynetOwnerId takes the person's own owner first, then the Raynet
        // account of the responsible employee (OdpOs) of a linked Raynet organization, then
        // VychoziOwnerId from the configuration table. The same column set is repeated in the log
        // query below and in NactiZaznamByRaynetIdAsync, so a change to one should be made in all
        // three.
        const string zakladniSql = @"SELECT DISTINCT
    JeDelete = 0,
    cko.ID,
    cko.Jmeno,
    cko.Prijmeni,
    SpojeniEmail = 
    (
	    SELECT TOP 1 k.Spojeni
	    FROM TabKontakty k
	    WHERE k.IDCisKOs = cko.ID AND k.Druh = 6 AND Kam = 0 AND k.IDVztahKOsOrg IS NULL
	    ORDER BY Prednastaveno DESC, k.ID DESC
    ),
    SpojeniMobil =
    (
	    SELECT TOP 1 k.Spojeni
	    FROM TabKontakty k
	    WHERE k.IDCisKOs = cko.ID AND k.Druh = 2 AND Kam = 0 AND k.IDVztahKOsOrg IS NULL
	    ORDER BY Prednastaveno DESC, k.ID DESC
    ), 
    RaynetCompanyIds_s = 
    (
	    SELECT STRING_AGG(coe._RaynetCompanyId, N',')
	    FROM TabVztahOrgKOs voko
	    LEFT JOIN TabCisOrg_EXT coe ON coe.ID = voko.IDOrg
	    WHERE voko.IDCisKOs = cko.ID AND coe._RaynetCompanyId IS NOT NULL
    ),
    RaynetOwnerId = COALESCE(ckoe._RaynetOwnerId, (
										SELECT TOP 1 cze._RaynetUserAccountId 
   										FROM TabVztahOrgKOs voko
   										INNER JOIN TabCisOrg co ON co.ID = voko.IDOrg
	                                                INNER JOIN TabCisOrg_EXT coe ON coe.ID = co.ID
											INNER JOIN TabCisZam_EXT cze ON cze.ID = co.OdpOs
   										WHERE voko.IDCisKOs = cko.ID AND coe._RaynetCompanyId IS NOT NULL AND cze._RaynetUserAccountId IS NOT NULL
										), (SELECT VychoziOwnerId FROM GTabRaynetKonektor_Konfigurace)),
    RaynetPersonId = ckoe._RaynetPersonId,
    RaynetPrimaryRelationshipCompanyId = 
    (
	    SELECT TOP 1 coe._RaynetCompanyId
	    FROM TabVztahOrgKOs voko
        INNER JOIN TabVztahOrgKOs_EXT vokoE on (vokoe.ID = voko.ID AND vokoe._RaynetPrimary = 1)
	    INNER JOIN TabCisOrg_EXT coe ON (coe.ID = voko.IDOrg AND coe._RaynetCompanyId IS NOT NULL)
	    WHERE voko.IDCisKOs = cko.ID
    )                              
FROM TabCisKOs cko
LEFT JOIN TabCisKOs_EXT ckoe ON ckoe.ID = cko.ID  
WHERE cko.JeNovaVetaEditor = 0";

        // Combines the main table, the standard attribute list and the mapping into the log filter
        // passed to the base reader.
        var sqlZajmoveAtributyLogu = VytvorWhereProZajmoveAtributyLogu(_hlavniTabulka, _lAtributyStandart, mapovani);
        // The batch reads the temp table #GTabRaynetKonektor_ZaznamyKOdeslani. For a deleted
        // contact or relation, the person id is parsed from TabZmenovyLOG.Old by taking the text
        // after "IDCisKOs:" and cutting it before the next ';'; SUBSTRING with start 0 and length
        // CHARINDEX returns CHARINDEX-1 characters, so "42827; IDOrg:;" yields 42827. Every row
        // for a person gets that person's latest change time, and only the row with the highest
        // identity ID is kept. A person is dropped when its latest successful Helios-to-Raynet
        // item is at or after that time. With no such item, ISNULL substitutes a time one day
        // earlier, so the person stays. Persons with no TabCisKOs row come back with JeDelete = 1
        // and only Id filled.
        return await NactiZaznamyKeZpracovaniAsync<KontaktniOsobaDB>(idProbihajiciBeh, Entita.KontaktniOsoba, jeServis, zakladniSql, sqlZajmoveAtributyLogu, $@"--- kdyby bylo pomalé, odliju si data bokem do temp...

DECLARE @TabIdKOs TABLE (ID INT IDENTITY, IdKO INT, DatACasPoslZmeny DATETIME)
--
--pro delete najdu max 2 záznamy pro Tab a EXT pro poslední logované sloupce
--pro JeNovaVetaEditor a D uvidím jako původní hodnotu: ""ID:74497; IDCisKOs:42827; IDOrg:; JeNovaVetaEditor:0;""
--pro _nezobrazovat a D uvidím jako původní hodnotu: ""_Balikobot_Prednastaveno:0; _nezobrazovat:0;""

-- najdu smazané TabKontakty a TabVztahOrgKOs ...
INSERT @TabIdKOs(IdKO, DatACasPoslZmeny)
SELECT CONVERT(INT, TRIM(SUBSTRING(x.Val, 0, CHARINDEX(';', x.Val)))), t.DatACasPoslZmeny
FROM #GTabRaynetKonektor_ZaznamyKOdeslani t
INNER JOIN TabZmenovyLOG zl ON (zl.Tabulka = t.Tabulka AND zl.IDvTab = t.IDvTab AND zl.LogAkce = t.Akce)
OUTER APPLY(
	SELECT Val = SUBSTRING(zl.Old, CHARINDEX('IDCisKOs:', zl.Old) + LEN('IDCisKOs:'), LEN(zl.Old))
) x
WHERE t.Tabulka IN(N'TabKontakty', N'TabVztahOrgKOs') AND t.Akce = 'D'
	AND LEFT(zl.Old, 1) <> '_' /*nechci externí atributy*/ 

-- najdu upsert
INSERT @TabIdKOs(IdKO, DatACasPoslZmeny)
SELECT k.IDCisKOs, t.DatACasPoslZmeny
FROM #GTabRaynetKonektor_ZaznamyKOdeslani t
INNER JOIN TabKontakty k ON k.ID = t.IDvTab
WHERE t.Tabulka = N'TabKontakty' AND t.Akce <> 'D'
    AND k.IDCisKOs IS NOT NULL

-- najdu upsert
INSERT @TabIdKOs(IdKO, DatACasPoslZmeny)
SELECT k.IDCisKOs, t.DatACasPoslZmeny
FROM #GTabRaynetKonektor_ZaznamyKOdeslani t
INNER JOIN TabVztahOrgKOs k ON k.ID = t.IDvTab
WHERE t.Tabulka IN(N'TabVztahOrgKOs', N'TabVztahOrgKOs_EXT') AND t.Akce <> 'D'
    AND k.IDCisKOs IS NOT NULL

-- najdu upsert
INSERT @TabIdKOs(IdKO, DatACasPoslZmeny)
SELECT t.IDvTab, t.DatACasPoslZmeny
FROM #GTabRaynetKonektor_ZaznamyKOdeslani t
WHERE t.Tabulka = N'TabCisKOs' OR t.Tabulka = N'TabCisKOs_EXT'

/* převezmu si max datum */
UPDATE t
SET DatACasPoslZmeny = x.MaxDatum
FROM @TabIdKOs t
OUTER APPLY (
    SELECT MaxDatum = MAX(DatACasPoslZmeny)
    FROM @TabIdKOs tt
    WHERE tt.IdKO = t.IdKO
) x
/**/

-- smažu duplicity
DELETE  t 
FROM @TabIdKOs t
WHERE EXISTS(SELECT * FROM @TabIdKOs tt WHERE tt.IdKO = t.IdKO AND tt.ID > t.ID) 
                
-- smažu ty které jsem nabral z jiných tabulek, ale jejich změna už je odeslaná
DELETE  t 
FROM @TabIdKOs t
OUTER APPLY (SELECT DatZpracovani = MAX(sbp.DatZpracovani)
             FROM GTabRaynetKonektor_SynchronizaceBehyPolozky sbp
            WHERE sbp.IdZaznamu = t.IdKO AND sbp.Entita = {(int)Entita.KontaktniOsoba} AND sbp.Stav = {(int)SynchronizaceBehyPolozky_Stav.Uspesna} AND sbp.Smer = {(int)SmerSynchronizace.Helios_Raynet}
) x
WHERE ISNULL(x.DatZpracovani, DATEADD(day,-1,t.DatACasPoslZmeny))  >= t.DatACasPoslZmeny



/*Finalni select*/

SELECT DISTINCT
    JeDelete = IIF(cko.ID IS NULL, 1, 0),
    Id = t.IdKO,
    cko.Jmeno,
    cko.Prijmeni,
    SpojeniEmail = 
    (
   	    SELECT TOP 1 k.Spojeni
   	    FROM TabKontakty k
   	    WHERE k.IDCisKOs = cko.ID AND k.Druh = 6 AND Kam = 0 AND k.IDVztahKOsOrg IS NULL
   	    ORDER BY k.Prednastaveno DESC, k.ID DESC
    ),
    SpojeniMobil =
    (
   	    SELECT TOP 1 k.Spojeni
   	    FROM TabKontakty k
   	    WHERE k.IDCisKOs = cko.ID AND k.Druh = 2 AND Kam = 0 AND k.IDVztahKOsOrg IS NULL
   	    ORDER BY k.Prednastaveno DESC, k.ID DESC
    ),
    RaynetCompanyIds_s = 
    (
   	    SELECT STRING_AGG(coe._RaynetCompanyId, N',')
   	    FROM TabVztahOrgKOs voko
   	    LEFT JOIN TabCisOrg_EXT coe ON coe.ID = voko.IDOrg
   	    WHERE voko.IDCisKOs = cko.ID AND coe._RaynetCompanyId IS NOT NULL
    ),
    RaynetOwnerId = COALESCE(ckoe._RaynetOwnerId, (
										SELECT TOP 1 cze._RaynetUserAccountId 
   										FROM TabVztahOrgKOs voko
   										INNER JOIN TabCisOrg co ON co.ID = voko.IDOrg
										INNER JOIN TabCisZam_EXT cze ON cze.ID = co.OdpOs
	                                                INNER JOIN TabCisOrg_EXT coe ON coe.ID = co.ID
   										WHERE voko.IDCisKOs = cko.ID AND coe._RaynetCompanyId IS NOT NULL AND cze._RaynetUserAccountId IS NOT NULL
										), (SELECT VychoziOwnerId FROM GTabRaynetKonektor_Konfigurace)),
    RaynetPersonId = ckoe._RaynetPersonId,
    RaynetPrimaryRelationshipCompanyId = 
    (
	    SELECT TOP 1 coe._RaynetCompanyId
	    FROM TabVztahOrgKOs voko
        INNER JOIN TabVztahOrgKOs_EXT vokoE on (vokoe.ID = voko.ID AND vokoe._RaynetPrimary = 1)
	    INNER JOIN TabCisOrg_EXT coe ON (coe.ID = voko.IDOrg AND coe._RaynetCompanyId IS NOT NULL)
	    WHERE voko.IDCisKOs = cko.ID
    )                                 
FROM @TabIdKOs t
LEFT JOIN TabCisKOs cko ON cko.ID = t.IdKO
LEFT JOIN TabCisKOs_EXT ckoe ON ckoe.ID = cko.ID  
WHERE cko.ID IS NULL OR cko.JeNovaVetaEditor = 0 /*pro delete je null*/", _hlavniTabulka, ct);
    }

    /// <summary>
    /// Returns null when no person has the given Raynet id.
    /// </summary>
    public async Task<KontaktniOsobaBase?> NactiZaznamByRaynetIdAsync(int rayId, List<MapovaniUzivAtributu> mapovani, CancellationToken ct)
    {
        KontaktniOsobaBase? hZaznam;
        await using (var connection = Connection())
        {
            await connection.OpenAsync(ct);
            var parameters = new { _RaynetPersonId = rayId };


            // Same column set as NactiAsync, but only persons that have an EXT row with a matching
            // _RaynetPersonId.
            const string sql = @"SELECT
    cko.ID,
    cko.Jmeno,
    cko.Prijmeni,
    SpojeniEmail = 
    (
	    SELECT TOP 1 k.Spojeni
	    FROM TabKontakty k
	    WHERE k.IDCisKOs = cko.ID AND k.Druh = 6 AND Kam = 0 AND k.IDVztahKOsOrg IS NULL
	    ORDER BY k.Prednastaveno DESC, k.ID DESC
    ),
    SpojeniMobil =
    (
	    SELECT TOP 1 k.Spojeni
	    FROM TabKontakty k
	    WHERE k.IDCisKOs = cko.ID AND k.Druh = 2 AND Kam = 0 AND k.IDVztahKOsOrg IS NULL
	    ORDER BY k.Prednastaveno DESC, k.ID DESC
    ),
    RaynetCompanyIds_s = 
    (
	    SELECT STRING_AGG(coe._RaynetCompanyId, N',')
	    FROM TabVztahOrgKOs voko
	    LEFT JOIN TabCisOrg_EXT coe ON coe.ID = voko.IDOrg
	    WHERE voko.IDCisKOs = cko.ID AND coe._RaynetCompanyId IS NOT NULL
    ),
    RaynetOwnerId = COALESCE(ckoe._RaynetOwnerId, (
										SELECT TOP 1 cze._RaynetUserAccountId 
   										FROM TabVztahOrgKOs voko
   										INNER JOIN TabCisOrg co ON co.ID = voko.IDOrg
	                                                INNER JOIN TabCisOrg_EXT coe ON coe.ID = co.ID
	                                                INNER JOIN TabCisZam_EXT cze ON cze.ID = co.OdpOs
   										WHERE voko.IDCisKOs = cko.ID AND coe._RaynetCompanyId IS NOT NULL AND cze._RaynetUserAccountId IS NOT NULL
										), (SELECT VychoziOwnerId FROM GTabRaynetKonektor_Konfigurace)),
    RaynetPersonId = ckoe._RaynetPersonId,
    RaynetPrimaryRelationshipCompanyId = 
    (
	    SELECT TOP 1 coe._RaynetCompanyId
	    FROM TabVztahOrgKOs voko
        INNER JOIN TabVztahOrgKOs_EXT vokoE on (vokoe.ID = voko.ID AND vokoe._RaynetPrimary = 1)
	    INNER JOIN TabCisOrg_EXT coe ON (coe.ID = voko.IDOrg AND coe._RaynetCompanyId IS NOT NULL)
	    WHERE voko.IDCisKOs = cko.ID
    )
FROM TabCisKOs_EXT ckoe 
INNER JOIN TabCisKOs cko on cko.ID = ckoe.ID                         
WHERE ckoe._RaynetPersonId = @_RaynetPersonId";

            // If several EXT rows share the Raynet id, FirstOrDefault takes whichever row the
            // server returns first.
            var kontaktniOsoby = await connection.QueryAsync<KontaktniOsobaBase>(new CommandDefinition(sql, parameters, cancellationToken: ct));

            // nebude to null pokud nenajde nic
            hZaznam = kontaktniOsoby.FirstOrDefault();


            if (hZaznam != null)
            {
                // User columns are loaded only for a record that was found, through the base
                // method with the main table name.
                await PridejUzivSloupceAsync(new List<KontaktniOsobaBase> { hZaznam }, _hlavniTabulka, mapovani, ct);
            }
        }
        return hZaznam;
    }

    /// <summary>
    /// Přidá do předaných kontaktních osob na konec určité uživatelské sloupce
    /// </summary>
    public async Task PridejUzivSloupceAsync(List<KontaktniOsobaDB> lZaznamy, List<MapovaniUzivAtributu> mapovani, CancellationToken ct)
    {
        // Forwards to the base method with the main table name, so callers do not pass it.
        await PridejUzivSloupceAsync(lZaznamy, _hlavniTabulka, mapovani, ct);
    }

    /// <summary>
    /// Systémový delete pro uživ. sloupce na staré straně (příp. relace na staré straně) podle náležejícího Ray ID (z druhé strany)
    /// </summary>
    public async Task SmazByRayIdAsync(int personId, CancellationToken ct)
    {
        await using var connection = Connection();
        await connection.OpenAsync(ct);

        // Dependent rows (contacts, organization relations, employee tasks, EXT) are deleted
        // before the person row. When no EXT row matches, @IdKO is NULL, every DELETE matches
        // nothing and the empty transaction commits. @@ERROR is read once after the final DELETE,
        // so it reflects only that statement, and a foreign-key conflict there also rolls back the
        // earlier deletes.
        const string sql = @"DECLARE @IdKO INT = 
    (
	    SELECT cko.ID
	    FROM TabCisKOs_EXT ckoe
	    INNER JOIN TabCisKOs cko ON cko.ID = ckoe.ID
	    WHERE ckoe._RaynetPersonId = @_RaynetPersonId
    )
BEGIN TRAN
DELETE TabKontakty WHERE IDCisKOs=@IdKO
DELETE TabVztahOrgKOs WHERE IDCisKOs=@IdKO
DELETE FROM TabUkolZam WHERE IDKOs=@IdKO
/*EXT_*/DELETE TabCisKOs_EXT WHERE ID=@IdKO 
DELETE TabCisKOs WHERE TabCisKOs.ID=@IdKO

--Stačí až zde, cizí klíče to kdyžtak nedovolí smazat
IF @@ERROR<>0 
BEGIN 
	ROLLBACK
	RETURN
END
COMMIT                   ";

        var cmd = new SqlCommand(sql, connection) { CommandType = CommandType.Text };
        await using var _ = cmd;

        cmd.Parameters.Add(new SqlParameter("@_RaynetPersonId", SqlDbType.Int) { Value = DbNullIfNull(personId) });
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task UpdateVztahJakoPrimarniAsync(int idKontOs, int companyId, CancellationToken ct)
    {
        await using var connection = Connection();
        await connection.OpenAsync(ct);

        // The relation is found only through an organization whose EXT row carries the given
        // Raynet company id. If none exists, RAISERROR reports both ids and ExecuteNonQueryAsync
        // throws. Otherwise every other relation of the person has its flag cleared, and this
        // relation is set to 1, with its EXT row created if missing. For example, with relations 7
        // and 8 and company id resolving to relation 8, relation 7 gets 0 and relation 8 gets 1.
        const string sql = @"DECLARE @IdVztahOrgKOs INT
SET @IdVztahOrgKOs = (SELECT voko.ID
                        FROM TabCisOrg_EXT coe
                        INNER JOIN TabVztahOrgKOs voko ON(voko.IDCisKOs = @IdKontOs AND voko.IDOrg = coe.ID)
                        WHERE coe._RaynetCompanyId = @CompanyId)

IF @IdVztahOrgKOs IS NULL
BEGIN
    DECLARE @Err NVARCHAR(MAX) = CONCAT(N'Vztah nenalezen. IdKontOs: ', @IdKontOs, N', ', 'CompanyId: ', @CompanyId)
    RAISERROR(@Err, 16, 1)
    RETURN
END

UPDATE vokoe SET _RaynetPrimary = 0 FROM TabVztahOrgKOs_EXT vokoe INNER JOIN TabVztahOrgKOs voko ON voko.ID = vokoe.ID WHERE voko.IDCisKOs = @IdKontOs AND voko.ID <> @IdVztahOrgKOs
UPDATE TabVztahOrgKOs_EXT SET _RaynetPrimary = 1 WHERE ID = @IdVztahOrgKOs
IF @@ROWCOUNT = 0
    INSERT TabVztahOrgKOs_EXT (ID, _RaynetPrimary) VALUES(@IdVztahOrgKOs, 1)";

        var cmd = new SqlCommand(sql, connection) { CommandType = CommandType.Text };
        await using var _ = cmd;

        cmd.Parameters.Add(new SqlParameter("@IdKontOs", SqlDbType.Int) { Value = idKontOs });
        cmd.Parameters.Add(new SqlParameter("@CompanyId", SqlDbType.Int) { Value = companyId });
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns the Raynet person ids from the input that no TabCisKOs_EXT row carries in
    /// _RaynetPersonId.
    /// </summary>
    public async Task<List<int>> ZjistiNesparovane(List<int> personIds, CancellationToken ct)
    {
        var personIdsOut = new List<int>();
        // An empty input returns an empty list without opening a connection.
        if (personIds.Count == 0)
        {
            return personIdsOut;
        }

        await using var connection = Connection();
        await connection.OpenAsync(ct);

        // vytvoření temp tabulky pro IDs
        var sql = @"CREATE TABLE #PersonIds
(
    ID int NOT NULL PRIMARY KEY
);";
        var cmd = new SqlCommand(sql, connection);
        await using (cmd)
        {
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // vložení ID
        foreach (var idChunk in personIds.Distinct().Chunk(1000))
        {
            sql = @"INSERT INTO #PersonIds(ID)
VALUES " + string.Join(",", idChunk.Select(id => $"({id})")) + ";";
            cmd = new SqlCommand(sql, connection);
            await using (cmd)
            {
                await cmd.ExecuteNonQueryAsync(ct);
            }
        }

        // zjištění nespárovaných
        sql = @"SELECT p.ID
FROM #PersonIds p
WHERE NOT EXISTS
(
    SELECT *
    FROM TabCisKos_EXT ckoe
    WHERE ckoe._RaynetPersonId = p.ID
);";
        cmd = new SqlCommand(sql, connection);
        await using (cmd)
        {
            var reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                while (await reader.ReadAsync(ct))
                {
                    personIdsOut.Add(reader.GetInt32(0));
                }
            }
        }

        return personIdsOut;
    }
}
