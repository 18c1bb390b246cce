/*
 * Loads the user-attribute mappings for one entity from SQL Server through Dapper. It joins the
 * mapping table to the attribute definitions to get each attribute's system name and type. It then
 * turns each row's conversion-mapping text into a list of lines.
 */
using Dapper;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Settings;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using static Evsalix.RaynetKonektor.Services.MapovaniUzivAtributuService;

namespace Evsalix.RaynetKonektor.Services.Sql;
public class SqlMapovaniUzivAtributuService : SqlBaseService
{
    private readonly ILogger<SqlMapovaniUzivAtributuService> _logger;

    public SqlMapovaniUzivAtributuService(IOptions<DatabaseSettings> optionsD, ILogger<SqlMapovaniUzivAtributuService> logger, IOptions<GlobalSettings> optionsG) : base(optionsD, optionsG)
    {
        _logger = logger;
    }
    public async Task<List<MapovaniUzivAtributu>> NactiMapovaniAtributu(Entita entita, CancellationToken ct)
    {
        using var connection = new SqlConnection(_databaseSetting.ConnectionString);
        await connection.OpenAsync(ct);

        var sql = @$"SELECT SystemovyHelios = ua.NazevAtrSys, SystemovyRaynet, MapovaniPrevodu, DatTypHelios = ua.TypAtr                   
FROM GTabRaynetKonektor_MapovaniUzivAtributu mua
INNER JOIN TabUzivAtr ua ON ua.ID = mua.IdUzivAtr
WHERE Entita = @Entita";

        // The enum is passed as its integer value, so the Entita column is compared against the
        // numeric code of the entity.
        IEnumerable<MapovaniUzivAtributuDB> rows = await connection.QueryAsync<MapovaniUzivAtributuDB>(new CommandDefinition(
            sql,
            new
            {
                Entita = (int)entita
            },
            cancellationToken: ct
        ));
        return rows.Select(x => new MapovaniUzivAtributu
        {
            SystemovyHelios = x.SystemovyHelios,
            SystemovyRaynet = x.SystemovyRaynet,
            MapovaniPrevodu = x.MapovaniPrevodu == null ? [] : x.MapovaniPrevodu.Split(Environment.NewLine).ToList(),
            DatTypHelios = x.DatTypHelios
        }).ToList();
    }
}
