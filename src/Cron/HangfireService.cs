/*
 * Marks synchronization runs that have stayed in the in-progress state longer than a configured
 * number of hours as failed, and stamps their end time. It does this with a single parameterized
 * UPDATE run through Dapper on a connection from the base class, and takes the hour limit from the
 * global settings the base class holds.
 */
using Dapper;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Evsalix.RaynetKonektor.Cron
{
    public class HangfireService : SqlBaseService
    {
        public HangfireService(IOptions<DatabaseSettings> optionsD, IOptions<GlobalSettings> optionsG) : base(optionsD, optionsG)
        {
        }

        /// <summary>
        /// Běhy <c>GTabRaynetKonektor_SynchronizaceBehy</c> ve stavu <c>Probiha</c>, které běží déle než <c>PocetHoduPovoleneDelkaBehu</c> hodin,
        /// nastaví na <c>Neuspesna</c> a doplní jim <c>DatUkonceni</c>.
        /// </summary>
        public void ResetZacatyChybujiciBehyJob()
        {
            using (SqlConnection connection = Connection())
            {
                // The cutoff is computed on the database server clock. For example, with
                // PocetHodin 6 at 14:00, runs started before 08:00 are matched; a run started
                // exactly at 08:00 is left unchanged.
                string zprava = $@"UPDATE GTabRaynetKonektor_SynchronizaceBehy
SET Stav = @StavNeuspesna,
    DatUkonceni = GETDATE()
WHERE Stav = @StavProbiha AND DatSpusteni < DATEADD(HOUR, -@PocetHodin, GETDATE())";

                // Both states are passed as their integer enum values.
                connection.Execute(zprava, new
                {
                    StavNeuspesna = (int)SynchronizaceBehy_Stav.Neuspesna,
                    StavProbiha = (int)SynchronizaceBehy_Stav.Probiha,
                    PocetHodin = _globalSetting.PocetHoduPovoleneDelkaBehu
                });
            }
        }
    }
}
