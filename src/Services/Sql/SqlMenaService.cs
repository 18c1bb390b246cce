/*
 * Reads and writes currency records in TabKodMen and links each currency code to a Raynet currency
 * ID stored in the TabKodMen_EXT extension table. Each method opens its own connection and
 * disposes of it when it returns, so calls do not share state and can run in any order.
 * UpdateRaynetIdAsync writes the link. The read methods return linked currencies, a single
 * currency by code, or the main currency code.
 */
using Dapper;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Cenik;
using Evsalix.RaynetKonektor.Models.Mena;
using Evsalix.RaynetKonektor.Models.Settings;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evsalix.RaynetKonektor.Services.Sql;
public class SqlMenaService : SqlBaseService
{
    private readonly ILogger<SqlMenaService> _logger;

    public SqlMenaService(IOptions<DatabaseSettings> optionsD, ILogger<SqlMenaService> logger, IOptions<GlobalSettings> optionsG) : base(optionsD, optionsG)
    {
        _logger = logger;
    }
    public async Task UpdateRaynetIdAsync(int currencyId, string mena, CancellationToken ct)
    {
        using var connection = Connection();
        await connection.OpenAsync(ct);

        // The currency's ID is looked up by code first. The extension row is updated if it exists
        // and inserted otherwise, so each currency keeps at most one extension row from this path.
        var sql = @"DECLARE @ID INT = (SELECT ID 
					FROM TabKodMen
					WHERE Kod = @Mena)

UPDATE TabKodMen_EXT SET _RaynetCurrencyId = @_RaynetCurrencyId WHERE ID = @ID
IF @@ROWCOUNT = 0
    INSERT TabKodMen_EXT (ID, _RaynetCurrencyId) VALUES(@ID, @_RaynetCurrencyId)";
        var cmd = new SqlCommand(sql, connection) { CommandType = System.Data.CommandType.Text };

        try
        {
            cmd.Parameters.Add(new SqlParameter("@_RaynetCurrencyId", System.Data.SqlDbType.Int) { Value = currencyId });
            // The parameter's NVarChar size is set to the code's own length, so the value is sent
            // unchanged.
            cmd.Parameters.Add(new SqlParameter("@Mena", System.Data.SqlDbType.NVarChar, mena.Length) { Value = mena });

            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            await cmd.DisposeAsync();
        }
    }
    public async Task<List<MenaBase>> NactiMenyAsync(CancellationToken ct)
    {
        using var connection = Connection();

        await connection.OpenAsync(ct);

        object? param = null;
        // The inner join with IS NOT NULL keeps only currencies that already have a Raynet ID.
        // Currencies with no extension row, or with a NULL ID, are left out.
        var sql = @"SELECT KodMeny = km.Kod, RaynetCurrencyId = kme._RaynetCurrencyId
FROM TabKodMen km
INNER JOIN TabKodMen_EXT kme ON (kme.ID = km.ID AND kme._RaynetCurrencyId IS NOT NULL)";

        IEnumerable<MenaBase> rows = await connection.QueryAsync<MenaBase>(new CommandDefinition(
            sql,
            param,
            cancellationToken: ct
        ));
        return rows.ToList();
    }
    public async Task<MenaDB?> NactiMenuAsync(string kod, CancellationToken ct)
    {
        using var connection = Connection();
        await connection.OpenAsync(ct);

        var param = new { Kod = kod };
        // A LEFT JOIN is used so that a currency with no extension row is still returned, with a
        // null RaynetCurrencyId. An unknown code gives null.
        var sql = $"SELECT Id = km.ID, Nazev = km.Nazev, KodMeny = km.Kod, RaynetCurrencyId = kme._RaynetCurrencyId\r\n" +
            $"FROM TabKodMen km\r\n" +
            $"LEFT JOIN TabKodMen_EXT kme ON (kme.ID = km.ID)\r\n" +
            $"WHERE km.Kod = @Kod";

        IEnumerable<MenaDB> menyDB = await connection.QueryAsync<MenaDB>(new CommandDefinition(
            sql,
            param,
            cancellationToken: ct
        ));

        return menyDB.FirstOrDefault();
    }
    public async Task<string> NactiHlavniMenuAsync(CancellationToken ct)
    {
        using var connection = Connection();
        await connection.OpenAsync(ct);

        string sql = $@"SELECT Kod
FROM TabKodMen km
WHERE HlavniMena = 1";
        SqlCommand cmd = new SqlCommand(sql, connection);

        try
        {

            // ExecuteScalar returns the first column of the first row. If several currencies are
            // flagged as main, only one of them is used.
            var result = await cmd.ExecuteScalarAsync(ct);

            // When the conversion yields null, for example because no row matched, "CZK" is
            // returned instead.
            return NullIfDBNull_String(result) ?? "CZK";
        }
        finally
        {
            await cmd.DisposeAsync();
        }
    }
}
