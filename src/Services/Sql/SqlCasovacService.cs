/*
 * Clears a synchronisation flag column in the GTabRaynetKonektor_Konfigurace table for a given
 * entity. Only Entita.Cenik is mapped to a column; any other value throws before a connection is
 * opened.
 */
using System.Data;
using Dapper;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Cenik;
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
namespace Evsalix.RaynetKonektor.Services.Sql
{
    public class SqlCasovacService : SqlBaseService
    {
        private readonly ILogger<SqlCasovacService> _logger;
        public SqlCasovacService(IOptions<DatabaseSettings> optionsD, ILogger<SqlCasovacService> logger, IOptions<GlobalSettings> optionsG) : base(optionsD, optionsG)
        {
            _logger = logger;
        }

        /// <summary>
        /// The column name is put into the SQL text by interpolation, so it comes only from the
        /// literal picked in the if/else and never from the caller.
        /// </summary>
        public async Task ShodSynchPriNejblizsiPrilezitosti(Entita entita, CancellationToken ct)
        {
            string sloupec;
            if (entita == Entita.Cenik)
            {
                sloupec = "Ceniky_SynchPriNejblizsiPrilezitosti";
            }
            else
            {
                throw new Exception($"Shození příznaku synchronizace při nejbližší synchronizaci pro {entita} není podporováno");
            }
            // používáme using, aby u SqlCommand proběhlo DisposeAsync()
            using (SqlConnection connection = new SqlConnection(_databaseSetting.ConnectionString))
            {
                await connection.OpenAsync(ct);

                // The UPDATE has no WHERE clause, so every row of the configuration table gets the
                // flag set to 0.
                var query = $@"UPDATE GTabRaynetKonektor_Konfigurace 
SET {sloupec} = 0";

                await using SqlCommand cmd = new SqlCommand(query, connection);
                cmd.CommandType = CommandType.Text;
                await cmd.ExecuteNonQueryAsync(ct);
            }
        }
    }

}
