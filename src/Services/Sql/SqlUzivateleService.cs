/*
 * Loads employee records that have a Raynet user name or account id, and stores a Raynet account
 * id back on an employee. For reading, it hands the shared base loader three inputs: a query over
 * the whole TabCisZam table, a query limited to IDs in the #GTabRaynetKonektor_ZaznamyKOdeslani
 * temp table, and a log where clause built for the tracked extension columns. The write goes
 * straight to TabCisZam_EXT.
 */
using Evsalix.RaynetKonektor.Models.Uzivatele;
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Evsalix.RaynetKonektor.Services.Sql
{
    /// <summary>
    /// Both read queries skip rows with JeNovaVetaEditor set, and rows whose user name is null or
    /// empty while their account id is null or zero, so an employee qualifies as soon as either
    /// Raynet field is filled.
    /// </summary>
    public class SqlUzivateleService : SqlBaseService
    {
        private readonly ILogger<SqlUzivateleService> _logger;
        private const Entita _entita = Entita.Uzivatele;
        private const string _hlavniTabulka = "TabCisZam";

        /// <summary>
        /// These qualified extension columns are the ones whose logged changes make an employee a
        /// candidate; they are passed with the main table name when the log where clause is built.
        /// </summary>
        private readonly List<string> _lAtributyStandart = new()
        {
             "TabCisZam_EXT._RaynetUserName"
            ,"TabCisZam_EXT._RaynetUserAccountId"
        };

        public SqlUzivateleService(IOptions<DatabaseSettings> optionsD, ILogger<SqlUzivateleService> logger, IOptions<GlobalSettings> optionsG) : base(optionsD, optionsG)
        {
            _logger = logger;
        }

        /// <summary>
        /// vrací záznamy uživatelů k synchronizaci z SQL
        /// </summary>
        public async Task<List<UzivatelDB>> NactiZLoguAsync(int idProbihajiciBeh, bool jeServis, List<MapovaniUzivAtributuService.MapovaniUzivAtributu> mapovani, CancellationToken ct)
        {
            //standardní récord - plní se vždycky
            string sSqlRecord = @"SELECT 
    cz.Id,
    RaynetUserName = cze._RaynetUserName,
    RaynetUserAccountId = cze._RaynetUserAccountId                     
FROM TabCisZam cz
INNER JOIN TabCisZam_EXT cze ON cze.ID = cz.ID
WHERE cz.JeNovaVetaEditor = 0 AND (ISNULL(cze._RaynetUserName,N'') <> N'' OR ISNULL(cze._RaynetUserAccountId,0) <> 0)";

            //where podmínka se dynamicky plní z logu, podle posledních změn v nastěvení polí v Raynetu...             
            string sWhereLog = VytvorWhereProZajmoveAtributyLogu(_hlavniTabulka, _lAtributyStandart, mapovani);

            //plní se jen cíleně ty co tam jsou, nechodí se do celé databáze
            string sSqlRecordLog = @$"SELECT 
    Id = cz.Id,
    RaynetUserName = cze._RaynetUserName,
    RaynetUserAccountId = cze._RaynetUserAccountId                     
FROM #GTabRaynetKonektor_ZaznamyKOdeslani t
INNER JOIN TabCisZam cz ON cz.ID = t.IDvTab
INNER JOIN TabCisZam_EXT cze ON cze.ID = cz.ID
WHERE cz.JeNovaVetaEditor = 0 AND (ISNULL(cze._RaynetUserName,N'') <> N'' OR ISNULL(cze._RaynetUserAccountId,0) <> 0)
";

            //plnime co je do listu v T-SQL a pak zpracuje a vrátí...
            return await base.NactiZaznamyKeZpracovaniAsync<UzivatelDB>(idProbihajiciBeh, Entita.Uzivatele, jeServis, sSqlRecord, sWhereLog, sSqlRecordLog, _hlavniTabulka, ct);
        }

        public async Task UpdateAsync(int id, int? raynetUserAccountId, CancellationToken ct)
        {
            using (SqlConnection connection = new SqlConnection(_databaseSetting.ConnectionString))
            {
                await connection.OpenAsync(ct);

                string sql = @$"UPDATE TabCisZam_EXT
SET _RaynetUserAccountId = @RaynetUserAccountId
WHERE ID = @ID

IF @@ROWCOUNT = 0
    INSERT TabCisZam_EXT (ID, _RaynetUserAccountId) VALUES(@ID, @RaynetUserAccountId)";

                SqlCommand cmd = new SqlCommand(sql, connection) { CommandType = CommandType.Text };
                try
                {
                    // Both parameters are typed Int; a null account id goes through DbNullIfNull
                    // before it is bound.
                    cmd.Parameters.Add(new SqlParameter("@RaynetUserAccountId", SqlDbType.Int) { Value = base.DbNullIfNull(raynetUserAccountId) });
                    cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int) { Value = id });
                    await cmd.ExecuteNonQueryAsync(ct);
                }
                finally
                {
                    if (cmd is not null) await cmd.DisposeAsync();
                }
            }
        }
    }
}
