/*
 * Passes the database and global settings to SqlBaseService and keeps a logger. It declares no
 * members of its own, so derived classes get only what SqlBaseService provides.
 */
using Dapper;
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
namespace Evsalix.RaynetKonektor.Services.Sql
{
    /// <summary>
    /// Base třída, která dává potomkům možnost komunikace s databází.
    /// </summary>
    public class SqlHttpVolaniBaseService : SqlBaseService
    {
        private readonly ILogger<SqlHttpVolaniBaseService> _logger;
    public SqlHttpVolaniBaseService(IOptions<DatabaseSettings> optionsD, ILogger<SqlHttpVolaniBaseService> logger, IOptions<GlobalSettings> optionsG) : base(optionsD, optionsG)
        {
            _logger = logger;
        }

        
    }
}
