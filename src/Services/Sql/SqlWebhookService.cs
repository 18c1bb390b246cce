/*
 * Declares a SQL service built on the shared base class from the database and global settings,
 * keeping an injected logger; it defines no queries or other methods of its own.
 */
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evsalix.RaynetKonektor.Services.Sql
{
    public class SqlWebhookService : SqlBaseService
    {
        private readonly ILogger<SqlWebhookService> _logger;

        public SqlWebhookService(IOptions<DatabaseSettings> optionsD, ILogger<SqlWebhookService> logger, IOptions<GlobalSettings> optionsG) : base(optionsD, optionsG)
        {
            _logger = logger;
        }
    }
}
