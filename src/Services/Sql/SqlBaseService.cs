/*
 * Shared SQL Server access layer for the connector. It opens a fresh connection per call from
 * DatabaseSettings, reads the single plugin configuration row, logs synchronization runs and their
 * items, and collects records changed since the previous run. The run Id returned by
 * InsertSynchronizaceBehyAsync ties the flow together: NactiZaznamyKeZpracovaniAsync excludes it
 * when locating the previous run, every item log references it, and UpdateSynchronizaceBehyAsync
 * requires it. Documents found by PridejDokumentyAsync drop out of later results once
 * UpdateAttachmentIdAsync stores their Raynet id. Protected helpers convert between DBNull and CLR
 * null for derived services.
 */
using Dapper;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Konfigurace;
using Evsalix.RaynetKonektor.Models.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Evsalix.RaynetKonektor.Services.Sql
{
    /// <summary>
    /// Derived services inherit the protected connection, Exec and DBNull helpers. The public
    /// methods are also called directly, as the test controller does.
    /// </summary>
    public class SqlBaseService
    {
        //aby kvůli dependency injection nemusely třídy specifikovat param _optionsD... pak _settings, kerý bude obsahovat connnStr
        protected readonly DatabaseSettings _databaseSetting;
        /// <summary>
        /// Supplies ChytatZmenyOd, the lower bound on every change date considered, and
        /// UzivatelKonektoru, the journal author whose changes are skipped, to the change query.
        /// </summary>
        protected readonly GlobalSettings _globalSetting;

        /// <summary>
        /// IOptions values are read once here, so this instance keeps the settings it was created
        /// with.
        /// </summary>
        public SqlBaseService(IOptions<DatabaseSettings> optionsD, IOptions<GlobalSettings> optionsG)
        {
            _databaseSetting = optionsD.Value;
            _globalSetting = optionsG.Value;
        }

        /// <summary>
        /// Runs one text statement on its own opened connection and ignores the affected-row count.
        /// The using block disposes the connection even when the command throws.
        /// </summary>
        protected async Task Exec(string sql, CancellationToken ct)
        {
            using (SqlConnection connection = Connection())
            {
                await connection.OpenAsync(ct);
                using (SqlCommand cmd = new SqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.Text;
                    await cmd.ExecuteNonQueryAsync(ct);
                }
            }
        }

        /// <summary>
        /// Returns a new, unopened connection that the caller must open and dispose. SqlClient
        /// connection pooling keeps one connection per call cheap.
        /// </summary>
        protected SqlConnection Connection()
        {
            return new(_databaseSetting.ConnectionString);
        }

        /// <summary>
        /// Reads only the first row of the configuration table; further rows are ignored. Columns
        /// read with a direct cast must be non-null and of the exact SQL type: smallint for enum
        /// columns, bit for flags and a string type for text. Otherwise InvalidCastException is
        /// thrown. Nullable columns go through the NullIfDBNull helpers, and hour intervals go
        /// through Convert.ToDecimal, which accepts any numeric column type.
        /// </summary>
        public async Task<KonfiguracePluginu> NactiKonfiguraciPluginu(CancellationToken ct)
        {
            using (var connection = new SqlConnection(_databaseSetting.ConnectionString))
            {
                await connection.OpenAsync(ct);

                // Because of SELECT *, every column named below must exist in the table, or the
                // reader's name indexer throws IndexOutOfRangeException.
                string zprava = $@"SELECT *
FROM GTabRaynetKonektor_Konfigurace";

                using (SqlCommand cmd = new SqlCommand(zprava, connection))
                {
                    cmd.CommandType = CommandType.Text;

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync(ct))
                    {

                        if (await reader.ReadAsync(ct))
                        {
                            return new KonfiguracePluginu()
                            {
                                ZakladniUdaje = new()
                                {
                                    ApiUzivatel = (string)reader["ApiUzivatel"],
                                    ApiKlic = (string)reader["ApiKlic"],
                                    ApiNazevInstance = (string)reader["ApiNazevInstance"],
                                    VychoziOwnerId = NullIfDBNull_Int(reader["VychoziOwnerId"])
                                },

                                Organizace = new()
                                {
                                    CasovacPlatnyOd = NullIfDBNull_DateTime(reader["Organizace_CasovacPlatnyOd"]),
                                    CasovacKazdychHod = Convert.ToDecimal(reader["Organizace_CasovacKazdychHod"]),
                                    TypSynchronizace = (TypSynchronizace)(short)reader["Organizace_TypSynchronizace"],
                                    SynchPouzeOdberatele = (bool)reader["Organizace_SynchPouzeOdberatele"]
                                },

                                KontaktniOsoby = new()
                                {
                                    CasovacPlatnyOd = NullIfDBNull_DateTime(reader["KontOs_CasovacPlatnyOd"]),
                                    CasovacKazdychHod = Convert.ToDecimal(reader["KontOs_CasovacKazdychHod"]),
                                    TypSynchronizace = (TypSynchronizace)(short)reader["KontOs_TypSynchronizace"],
                                },

                                KmenoveKarty = new()
                                {
                                    CasovacPlatnyOd = NullIfDBNull_DateTime(reader["KmenoveKarty_CasovacPlatnyOd"]),
                                    CasovacKazdychHod = Convert.ToDecimal(reader["KmenoveKarty_CasovacKazdychHod"]),
                                    TypSynchronizace = (TypSynchronizace)(short)reader["KmenoveKarty_TypSynchronizace"],
                                    SynchSkupinyZbozi = (bool)reader["KmenoveKarty_SynchSkupinyZbozi"],
                                    SynchSortiment = (bool)reader["KmenoveKarty_SynchSortiment"],
                                    TypMJ = (KonfigKmenKartyTypMJ)(short)reader["KmenoveKarty_TypMJ"],
                                    SynchLogo = (bool)reader["KmenoveKarty_SynchLogo"],
                                    DefiniceProductCode = (string)reader["KmenoveKarty_DefiniceProductCode"],
                                },

                                Objednavky = new()
                                {
                                    CasovacPlatnyOd = NullIfDBNull_DateTime(reader["Objednavky_CasovacPlatnyOd"]),
                                    CasovacKazdychHod = Convert.ToDecimal(reader["Objednavky_CasovacKazdychHod"]),
                                    TypSynchronizace = (TypSynchronizace)(short)reader["Objednavky_TypSynchronizace"],
                                    Import_KategorieAktivit = NullIfDBNull_String(reader["Objednavky_Import_KategorieAktivit"]),
                                    Objednavky_Import_IdPredmetuAktivity = NullIfDBNull_Int(reader["Objednavky_Import_IdPredmetuAktivity"]),

                                    Import_Stitek = (string)reader["Objednavky_Import_Stitek"],
                                    Import_PrenasetDokumenty = (bool)reader["Objednavky_Import_PrenasetDokumenty"],
                                    SynchronizovanyPrehled = (Objednavky_SynchronizovanyPrehled)(short)reader["Objednavky_SynchronizovanyPrehled"],
                                    Export_Stitek = (string)reader["Objednavky_Export_Stitek"],
                                    Export_RozsahSynchronizace = (Objednavky_Export_RozsahSynchronizace)(short)reader["Objednavky_Export_RozsahSynchronizace"],
                                    Export_NastaveniVlastnika = (Objednavky_Export_NastaveniVlastnika)(short)reader["Objednavky_Export_NastaveniVlastnika"],

                                    Export_BusinessCaseTypeId = NullIfDBNull_Int(reader["Objednavky_Export_BusinessCaseTypeId"]),
                                    Export_SalesOrderStatusId = NullIfDBNull_Int(reader["Objednavky_Export_SalesOrderStatusId"]),
                                    Export_SalesOrderCategoryId = NullIfDBNull_Int(reader["Objednavky_Export_SalesOrderCategoryId"]),
                                    Export_BusinessCasePhaseId = NullIfDBNull_Int(reader["Objednavky_Export_BusinessCasePhaseId"]),
                                    Export_BusinessCaseCategoryId = NullIfDBNull_Int(reader["Objednavky_Export_BusinessCaseCategoryId"]),
                                    Export_PravdepodVyhryOP = NullIfDBNull_Int(reader["Objednavky_Export_PravdepodVyhryOP"]),
                                },

                                Ceniky = new()
                                {
                                    CasovacPlatnyOd = NullIfDBNull_DateTime(reader["Ceniky_CasovacPlatnyOd"]),
                                    CasovacKazdychHod = Convert.ToDecimal(reader["Ceniky_CasovacKazdychHod"]),
                                    TypSynchronizace = (TypSynchronizace)(short)reader["Ceniky_TypSynchronizace"],
                                    SynchPriNejblizsiPrilezitosti = (bool)reader["Ceniky_SynchPriNejblizsiPrilezitosti"]
                                }
                            };
                        }
                        // Reached only when the query returned no row, meaning the connector has
                        // no configuration.
                        throw new Exception("Nebyl nalezen záznam konfigurace.");
                    }
                }
            }
        }

        /// <summary>
        /// Pattern shared by the nullable helpers: a CLR null and DBNull both become null, and
        /// anything else is converted. A value that cannot be converted, such as an unparsable
        /// string, throws instead of becoming null.
        /// </summary>
        protected DateTime? NullIfDBNull_DateTime(object o)
        {
            if (o == null || Convert.IsDBNull(o))
                return null;
            return Convert.ToDateTime(o);
        }

        protected decimal? NullIfDBNull_Decimal(object o)
        {
            if (o == null || Convert.IsDBNull(o))
                return null;
            return Convert.ToDecimal(o);
        }

        protected string? NullIfDBNull_String(object o)
        {
            if (o == null || Convert.IsDBNull(o))
                return null;
            return Convert.ToString(o);
        }

        /// <summary>
        /// Unlike the other helpers, this one is not nullable. DBNull becomes false, and a CLR null
        /// also ends as false because Convert.ToBoolean(null) returns false.
        /// </summary>
        protected bool NullIfDBNull_Bool(object o)
        {
            if (Convert.IsDBNull(o))
                return false;
            return Convert.ToBoolean(o);
        }

        protected int? NullIfDBNull_Int(object o)
        {
            if (o == null || Convert.IsDBNull(o))
                return null;
            return Convert.ToInt32(o);
        }

        /// <summary>
        /// Passes the raw reader value through unchanged except for DBNull. The user columns and
        /// document content use it because their types vary.
        /// </summary>
        protected object? NullIfDBNull_Obj(object o)
        {
            if (Convert.IsDBNull(o))
                return null;
            return o;
        }

        /// <summary>
        /// The reverse direction, for parameter values. A SqlParameter whose Value is null is not
        /// sent at all, so a null Zprava, for example, must become DBNull.Value to be stored as SQL
        /// NULL.
        /// </summary>
        protected object DbNullIfNull(object s)
        {
            if (s == null)
                return DBNull.Value;

            return s;
        }

        /// <summary>
        /// Maps an upper-case SQL type name to SqlDbType by exact, case-sensitive match. NUMERIC
        /// becomes Decimal, while int, DECIMAL or BIGINT fall to the default and throw
        /// NotSupportedException.
        /// </summary>
        protected SqlDbType DBPrevod(string datTyp)
        {
            switch (datTyp)
            {
                case "INT":
                    return SqlDbType.Int;

                case "SMALLINT":
                    return SqlDbType.SmallInt;

                case "BIT":
                    return SqlDbType.Bit;

                case "NVARCHAR":
                    return SqlDbType.NVarChar;

                case "NTEXT":
                    return SqlDbType.NText;

                case "VARBINARY":
                    return SqlDbType.VarBinary;

                case "DATETIME":
                    return SqlDbType.DateTime;

                case "NUMERIC":
                    return SqlDbType.Decimal;

                case "FLOAT":
                    return SqlDbType.Float;

                case "VARCHAR":
                    return SqlDbType.VarChar;

                case "TEXT":
                    return SqlDbType.Text;

                default:
                    throw new NotSupportedException("Tento datový typ ještě nepodporujeme");
            }
        }

        /// <summary>
        /// Vrací ID - tj. id záznamu.
        /// </summary>
        public async Task<int> InsertSynchronizaceBehyAsync(InfoPrubehBehu infoPrubehBehu, CancellationToken ct)
        {
            // Inserts the run with a server-side start time and returns its new Id. SCOPE_IDENTITY
            // in the same batch gives the identity produced by this insert only, and
            // Convert.ToInt32 turns its numeric result into an int.
            using (SqlConnection connection = Connection())
            {
                await connection.OpenAsync(ct);

                string zprava = $@"INSERT GTabRaynetKonektor_SynchronizaceBehy
    (OznaceniBehu, DatSpusteni, Stav, Smer, Entita)
VALUES(@OznaceniBehu, GETDATE(), @Stav, @Smer, @Entita)
SELECT SCOPE_IDENTITY()";
                using (SqlCommand cmd = new SqlCommand(zprava, connection))
                {
                    cmd.CommandType = CommandType.Text;

                    cmd.Parameters.Add(new SqlParameter("@OznaceniBehu", SqlDbType.NVarChar) { Value = infoPrubehBehu.Oznaceni });
                    cmd.Parameters.Add(new SqlParameter("@Stav", SqlDbType.Int) { Value = (int)infoPrubehBehu.Stav });
                    cmd.Parameters.Add(new SqlParameter("@Smer", SqlDbType.Int) { Value = (int)infoPrubehBehu.Smer });
                    cmd.Parameters.Add(new SqlParameter("@Entita", SqlDbType.Int) { Value = (int)infoPrubehBehu.Entita });

                    var result = await cmd.ExecuteScalarAsync(ct);
                    return Convert.ToInt32(result);
                }
            }
        }

        public async Task UpdateSynchronizaceBehyAsync(InfoPrubehBehu infoPrubehBehu, CancellationToken ct)
        {
            // Requires the Id returned by InsertSynchronizaceBehyAsync to be stored on
            // infoPrubehBehu. Zero counts as missing and throws before any connection is opened.
            if (infoPrubehBehu.Id == 0)
                throw new Exception("Nedodané Id synchronizačního běhu");

            using (SqlConnection connection = Connection())
            {
                await connection.OpenAsync(ct);

                // The end time comes from the server clock, like the start time set on insert, so
                // start and end of a run are measured by the same clock.
                string zprava = $@"UPDATE GTabRaynetKonektor_SynchronizaceBehy
SET DatUkonceni = GETDATE(),
    Stav = @Stav,
    PocetUspesnychPolozek = @PocetUspesnychPolozek,
    PocetChybnychPolozek = @PocetChybnychPolozek,
    Zprava = @Zprava
WHERE Id = @Id";

                using (SqlCommand cmd = new SqlCommand(zprava, connection))
                {
                    cmd.CommandType = CommandType.Text;

                    cmd.Parameters.Add(new SqlParameter("@Id", SqlDbType.Int) { Value = infoPrubehBehu.Id });
                    cmd.Parameters.Add(new SqlParameter("@Stav", SqlDbType.Int) { Value = (int)infoPrubehBehu.Stav });
                    cmd.Parameters.Add(new SqlParameter("@PocetUspesnychPolozek", SqlDbType.Int) { Value = infoPrubehBehu.PocUspesne });
                    cmd.Parameters.Add(new SqlParameter("@PocetChybnychPolozek", SqlDbType.Int) { Value = infoPrubehBehu.PocNeuspesne });
                    cmd.Parameters.Add(new SqlParameter("@Zprava", SqlDbType.NVarChar) { Value = DbNullIfNull(infoPrubehBehu.Zprava) });

                    await cmd.ExecuteNonQueryAsync(ct);
                }
            }
        }

        /// <summary>
        /// Logs one processed record under its run. Entita and Smer are copied from the parent run,
        /// so an item always carries its run's entity and direction. Items logged with Stav 0 later
        /// bound the change window in NactiZaznamyKeZpracovaniAsync.
        /// </summary>
        public async Task<int> InsertSynchronizaceBehyPolozkyAsync(InfoPrubehPolozkaBehu infoPrubeh, CancellationToken ct)
        {
            using (SqlConnection connection = Connection())
            {
                await connection.OpenAsync(ct);

                string zprava = $@" INSERT GTabRaynetKonektor_SynchronizaceBehyPolozky
    (IdSynchronizaceBeh, IdZaznamu, DatZpracovani, Typ, Stav, Zprava, Entita, Smer, LogZmeny)
VALUES(@IdSynchronizaceBeh, @IdZaznamu, GETDATE(), @Typ, @Stav, @Zprava, @Entita, @Smer, @LogZmeny)
SELECT SCOPE_IDENTITY()";

                using (SqlCommand cmd = new SqlCommand(zprava, connection))
                {
                    cmd.CommandType = CommandType.Text;

                    // Beh.Id must already hold the inserted run's Id. A null IdZaznamu is written
                    // as SQL NULL through DbNullIfNull.
                    cmd.Parameters.Add(new SqlParameter("@IdSynchronizaceBeh", SqlDbType.Int) { Value = infoPrubeh.Beh.Id });
                    cmd.Parameters.Add(new SqlParameter("@IdZaznamu", SqlDbType.Int) { Value = DbNullIfNull(infoPrubeh.IdZaznamu) });
                    // Typ is sent as its string form in a parameter sized to one character.
                    cmd.Parameters.Add(new SqlParameter("@Typ", SqlDbType.NVarChar, 1) { Value = infoPrubeh.Typ.ToString() });
                    cmd.Parameters.Add(new SqlParameter("@Stav", SqlDbType.Int) { Value = (int)infoPrubeh.Stav });
                    cmd.Parameters.Add(new SqlParameter("@Zprava", SqlDbType.NVarChar) { Value = DbNullIfNull(infoPrubeh.Zprava) });
                    cmd.Parameters.Add(new SqlParameter("@Entita", SqlDbType.Int) { Value = (int)infoPrubeh.Beh.Entita });
                    cmd.Parameters.Add(new SqlParameter("@Smer", SqlDbType.Int) { Value = (int)infoPrubeh.Beh.Smer });
                    cmd.Parameters.Add(new SqlParameter("@LogZmeny", SqlDbType.NVarChar) { Value = DbNullIfNull(infoPrubeh.LogZmeny)});

                    var result = await cmd.ExecuteScalarAsync(ct);
                    return Convert.ToInt32(result);
                }
            }
        }

        /// <summary>
        /// Builds an OR chain of zl.Sloupec comparisons with single quotes doubled. For example,
        /// columns A and B plus a mapping _C give zl.Sloupec = N'A' OR zl.Sloupec = N'B' OR
        /// zl.Sloupec = N'_C'.
        /// </summary>
        protected string PrelozZajmoveSloupce(List<string> zajmoveSloupce, List<MapovaniUzivAtributuService.MapovaniUzivAtributu> mapovani)
        {
            StringBuilder sb = new();
            string operand = string.Empty;
            foreach (string s in zajmoveSloupce)
            {
                sb.Append($"{operand}zl.Sloupec = N'{s?.Replace("'", "''")}'");
                operand = " OR ";
            }

            operand = " OR ";
            foreach (var s in mapovani)
            {
                sb.Append($"{operand}zl.Sloupec = N'{s.SystemovyHelios?.Replace("'", "''")}'");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Loads user-defined columns for a whole batch with one query against the table's _EXT
        /// companion. Each value is stored in the record's UzivSloupce under its SystemovyHelios
        /// name, with DBNull becoming null. Does nothing when there are no records or no mappings,
        /// and records without an _EXT row receive no entries.
        /// </summary>
        protected async Task PridejUzivSloupceAsync<T>(List<T> lZaznamy, string tabulka, List<MapovaniUzivAtributuService.MapovaniUzivAtributu> mapovani, CancellationToken ct) where T : IZaznamBase
        {
            if (lZaznamy.Count == 0 || mapovani.Count == 0)
                return;

            // Record Ids must be unique, because ToDictionary throws on duplicates. The IN list
            // limits returned rows to these Ids, so every lookup below succeeds.
            var zaznamyPodleId = lZaznamy.ToDictionary(x => x.Id);

            // Column names are bracket-quoted with ] doubled. For example, mappings _Barva and
            // _Vaha give Id,[_Barva],[_Vaha], and Id lets each row be matched back to its record.
            string sloupce = "Id," + string.Join(",", mapovani.Select(x => "[" + x.SystemovyHelios?.Replace("]", "]]") + "]"));
            using (var connection = new SqlConnection(_databaseSetting.ConnectionString))
            {
                await connection.OpenAsync(ct);

                string pom = $@"SELECT {sloupce}
FROM {tabulka}_EXT
WHERE ID IN({string.Join(",", lZaznamy.Select(x => x.Id))})";
                using (SqlCommand cmd = new SqlCommand(pom, connection))
                {
                    cmd.CommandType = CommandType.Text;
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync(ct))
                    {
                        while (await reader.ReadAsync(ct))
                        {
                            int id = reader.GetInt32("Id");
                            var zaznam = zaznamyPodleId[id];
                            foreach (var map in mapovani)
                            {
                                // Dictionary.Add throws if the key is already present. Running
                                // this twice on the same records, or mapping one column twice,
                                // therefore fails.
                                zaznam.UzivSloupce.Add(map.SystemovyHelios, NullIfDBNull_Obj(reader[map.SystemovyHelios]));
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Attaches to each record the documents linked to it under IdentVazby that sit in a
        /// document tree node flagged _RaynetExportovat = 1 and have no _RaynetAttachmentId yet.
        /// The LEFT JOIN lets links without an _EXT row count as not uploaded. After
        /// UpdateAttachmentIdAsync stores the id, the document stops appearing here.
        /// </summary>
        protected async Task PridejDokumentyAsync<T>(List<T> lZaznamy, int IdentVazby, CancellationToken ct) where T : IZaznamBase
        {
            if(lZaznamy.Count == 0)
                return;

            var zaznamyPodleId = lZaznamy.ToDictionary(x => x.Id);
            using (var connection = new SqlConnection(_databaseSetting.ConnectionString))
            {
                await connection.OpenAsync(ct);

                string pom = $@"SELECT dv.IdTab, d.ID, d.UlozenoDB, d.JmenoACesta, d.Dokument, d.Popis
FROM TabDokumVazba dv
LEFT JOIN TabDokumVazba_EXT dve ON dve.Id = dv.ID
INNER JOIN TabDokumenty d ON (d.ID = dv.IdDok)
INNER JOIN TabDokumStrom ds ON ds.ID = d.IDDokumStrom
INNER JOIN TabDokumStrom_EXT dse ON (dse.ID = ds.ID AND dse._RaynetExportovat = 1)
WHERE dv.IdentVazby = @IdentVazby AND dve._RaynetAttachmentId IS NULL AND
dv.IdTab IN(" + string.Join(",", lZaznamy.Select(x => x.Id)) + ")";

                using (SqlCommand cmd = new SqlCommand(pom, connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add(new SqlParameter("@IdentVazby", SqlDbType.Int) { Value = IdentVazby });

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync(ct))
                    {
                        while (await reader.ReadAsync(ct))
                        {
                            int idTab = reader.GetInt32("IdTab");
                            // IdTab is restricted to the supplied Ids, so the lookup finds the
                            // record. A record linked to several qualifying documents gets one
                            // entry per document.
                            var zaznam = zaznamyPodleId[idTab];
                            zaznam.Dokumenty.Add(new()
                            {
                                Id = reader.GetInt32("ID"),
                                UlozenoDB = reader.GetBoolean("UlozenoDB"),
                                JmenoACesta = reader.GetString("JmenoACesta"),
                                Dokument = NullIfDBNull_Obj(reader["Dokument"]),
                                Popis = reader.GetString("Popis")
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the records to synchronize, mapped by Dapper onto T's properties by column name.
        /// In service mode, execServis runs as-is with no parameters. Otherwise a change-log batch
        /// fills a temp table of changed rows, and execNacteniZaznamuZTemp, appended to the same
        /// batch on the same connection, reads the records from that temp table.
        /// </summary>
        public async Task<List<T>> NactiZaznamyKeZpracovaniAsync<T>(int idProbihajiciBeh, Entita entita, bool jeServis, 
            string execServis, string zajmoveAtributyLogu, string execNacteniZaznamuZTemp, string hlavniTabulka,
            CancellationToken ct)
        {
            List<T> zaznamyKeZpracovani = new();

            // Service mode needs execServis, and normal mode needs both the log filter and the
            // temp-table reader. Both checks throw before any connection is opened.
            if(jeServis && execServis == string.Empty)
                throw new InvalidOperationException("Pokud je servis, tak musí být naplněn execServis");

            if(!jeServis)
            {
                if (zajmoveAtributyLogu == string.Empty || execNacteniZaznamuZTemp == string.Empty)
                    throw new InvalidOperationException("Pokud není servis, tak musí být naplněn zajmoveAtributyLogu a execNacteniZaznamuZTemp");
            }

            using (SqlConnection connection = Connection())
            {
                await connection.OpenAsync(ct);

                string zprava = string.Empty;
                object? parametry = null;
                // The previous run is the newest one for this entity and direction other than
                // idProbihajiciBeh. The current run must therefore already be inserted and its Id
                // passed in. With no previous run @Stav stays NULL, so the ELSE branch runs.
                if (jeServis)
                {
                    zprava = execServis;
                    parametry = null;
                }
                else
                {
                    zprava = $@"DECLARE @Stav SMALLINT, @DatSpusteni DATETIME

IF OBJECT_ID('tempdb..#GTabRaynetKonektor_ZaznamyKOdeslani','U') IS NOT NULL
    DROP TABLE #GTabRaynetKonektor_ZaznamyKOdeslani
CREATE TABLE #GTabRaynetKonektor_ZaznamyKOdeslani(Tabulka NVARCHAR(255), IDvTab INT, Akce NVARCHAR(1), DatACasPoslZmeny DATETIME)

SELECT TOP 1 @Stav = Stav, @DatSpusteni = DatSpusteni
FROM GTabRaynetKonektor_SynchronizaceBehy
WHERE Smer = @DSmer AND Entita = @DEntita AND ID <> @IdProbihajiciBeh
ORDER BY ID DESC

IF @Stav = 0 /*poslední synchronizace proběhla v pořádku*/
BEGIN
    INSERT #GTabRaynetKonektor_ZaznamyKOdeslani(Tabulka, IDvTab, Akce, DatACasPoslZmeny)
    SELECT zl.Tabulka, zl.IDvTab, Min(zl.LogAkce) /*D jinak I jinak U*/, MAX(zl.Datum)
    FROM TabZmenovyLOG zl
    INNER JOIN TabZurnal z ON z.ID = zl.IdZurnal
    WHERE {zajmoveAtributyLogu} 
        AND z.Autor <> @DAutor
        AND zl.Datum >= @DChytatZmenyOd AND zl.Datum >= ISNULL(@DatSpusteni, @DChytatZmenyOd)
    GROUP BY zl.IDvTab, zl.Tabulka
END
ELSE /*poslední synchronizace neproběhla celá v pořádku*/
BEGIN	
    SET @DatSpusteni = (SELECT TOP 1 DatSpusteni
        FROM GTabRaynetKonektor_SynchronizaceBehy
        WHERE Smer = @DSmer AND Entita = @DEntita AND Stav = @DStavOK
        ORDER BY ID DESC)

    INSERT #GTabRaynetKonektor_ZaznamyKOdeslani(Tabulka, IDvTab, Akce, DatACasPoslZmeny)
    SELECT zl.Tabulka, zl.IDvTab, Min(zl.LogAkce) /*D jinak I jinak U*/, MAX(zl.Datum)
    FROM TabZmenovyLOG zl
    INNER JOIN TabZurnal z ON z.ID = zl.IdZurnal
    WHERE
        {zajmoveAtributyLogu}   
        AND z.Autor <> @DAutor
        AND zl.Datum >= @DChytatZmenyOd AND zl.Datum >= ISNULL(@DatSpusteni, @DChytatZmenyOd)
        AND (
            zl.Tabulka NOT IN (@DHlavniTabulka, @DHlavniTabulka + N'_EXT') /*nakonec chytám logy i jiných tabulek... Ty neomezím na datum ...*/
            OR zl.Datum >= COALESCE((SELECT TOP 1 sbp.DatZpracovani
                            FROM GTabRaynetKonektor_SynchronizaceBehyPolozky sbp
                            WHERE sbp.IdZaznamu = zl.IDvTab AND sbp.Entita = @DEntita AND sbp.Stav = 0 AND sbp.Smer = @DSmer
                            ORDER BY sbp.ID DESC), @DatSpusteni, @DChytatZmenyOd)
        )
    GROUP BY zl.IDvTab, zl.Tabulka
END
" + execNacteniZaznamuZTemp;

                    // Parameters are matched by name inside the batch. DSmer is always
                    // Helios_Raynet, so change collection here only ever concerns that direction,
                    // whatever the caller.
                    parametry = new
                    {
                        DSmer = (int)SmerSynchronizace.Helios_Raynet,
                        DEntita = (int)entita,
                        DChytatZmenyOd = _globalSetting.ChytatZmenyOd,
                        DAutor = _globalSetting.UzivatelKonektoru,
                        DStavOK = (int)SynchronizaceBehy_Stav.Uspesna,
                        IdProbihajiciBeh = idProbihajiciBeh,
                        DHlavniTabulka = hlavniTabulka
                    };
                }

                // QueryAsync maps the first result set returned by the batch, so T's property
                // names must match the columns produced by the appended reader.
                var q = await connection.QueryAsync<T>(new CommandDefinition(zprava, parametry, cancellationToken: ct));

                zaznamyKeZpracovani = q.ToList();
            }

            return zaznamyKeZpracovani;
        }

        /// <summary>
        /// Toto uchovává where podminku pro zajímavé atributy v logu a nasypu tam standart atributy a uživ atributy podle mapovani
        /// </summary>
        public string VytvorWhereProZajmoveAtributyLogu(string hlavniTabulka, List<string> lAtributyStandart, List<MapovaniUzivAtributuService.MapovaniUzivAtributu> mapovani)
        {
            // Produces the filter passed as zajmoveAtributyLogu, so every standard entry must be a
            // full Table.Column name. For example, hlavniTabulka TabA, standard TabA.Nazev and
            // mapping _Barva give CONCAT(zl.Tabulka, N'.', zl.Sloupec)
            // IN(N'TabA.Nazev',N'TabA_EXT._Barva').
            if (lAtributyStandart.Count == 0)
                throw new NotSupportedException("Vždy musí být standartní atrybuty.");

            string s = "CONCAT(zl.Tabulka, N'.', zl.Sloupec) IN(";
            s += string.Join(',', lAtributyStandart.Select(x => "N'" + x?.Replace("'", "''") + "'"));
            if(mapovani.Count > 0)
                s += "," + string.Join(',', mapovani.Select(x => $"N'{hlavniTabulka?.Replace("'", "''")}_EXT.{x.SystemovyHelios?.Replace("'", "''")}'"));
            s += ")";
            return s;
        }

        public async Task UpdateAttachmentIdAsync(int attachmentId, int idDokument, int identVazby, int idTab, CancellationToken ct)
        {
            using (SqlConnection connection = Connection())
            {
                await connection.OpenAsync(ct);

                string zprava = $@"DECLARE @ID INT = (SELECT ID FROM TabDokumVazba WHERE IdDok = @IdDok AND IdentVazby = @IdentVazby AND IdTab = @IdTab) 

UPDATE TabDokumVazba_EXT SET _RaynetAttachmentId = @_RaynetAttachmentId WHERE ID = @ID
IF @@ROWCOUNT = 0
    INSERT TabDokumVazba_EXT (ID, _RaynetAttachmentId) VALUES(@ID, @_RaynetAttachmentId)";

                using (SqlCommand cmd = new SqlCommand(zprava, connection))
                {
                    cmd.CommandType = CommandType.Text;

                    cmd.Parameters.Add(new SqlParameter("@_RaynetAttachmentId", SqlDbType.Int) { Value = attachmentId });
                    cmd.Parameters.Add(new SqlParameter("@IdDok", SqlDbType.Int) { Value = idDokument });
                    cmd.Parameters.Add(new SqlParameter("@IdentVazby", SqlDbType.Int) { Value = identVazby });
                    cmd.Parameters.Add(new SqlParameter("@IdTab", SqlDbType.Int) { Value = idTab });

                    await cmd.ExecuteNonQueryAsync(ct);
                }
            }
        }
    }
}
