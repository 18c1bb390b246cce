/*
 * Reads and writes organisation rows in SQL Server, where TabCisOrg holds the main record and
 * TabCisOrg_EXT links it to an external company id in _RaynetCompanyId. Each public method opens
 * its own connection through Connection() and runs parameterised T-SQL batches on it.
 * ZjistiNesparovane runs several commands on one connection so that its temp table stays visible
 * between them. UpsertAsync creates or fully updates an organisation, including mapped user
 * columns, inside one transaction. UpdatePouzeRaynetichAtrAsync touches only the _Raynet columns
 * of an existing row. NactiZLoguAsync and PridejUzivSloupceAsync pass this entity's SQL and table
 * name to shared loaders.
 */
using Dapper;
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Organizace;
using Evsalix.RaynetKonektor.Models.Settings;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using static Evsalix.RaynetKonektor.Services.MapovaniUzivAtributuService;
using System.Data;

namespace Evsalix.RaynetKonektor.Services.Sql
{
    /// <summary>
    /// The primary-constructor parameters go to the base constructor and to _logger;
    /// _globalSetting, used in UpsertAsync, is not declared here.
    /// </summary>
    public class SqlOrganizaceService(
                                IOptions<DatabaseSettings> optionsD,
                                ILogger<SqlOrganizaceService> logger,
                                IOptions<GlobalSettings> optionsG
        ) : SqlBaseService(optionsD, optionsG)
    {
        public async Task UpdateRaynetIdAsync(int companyId, int idOrganizace,CancellationToken ct)
        {
            await using var connection = Connection();
            await connection.OpenAsync(ct);

            // The IF must come directly after the UPDATE, because any statement placed between
            // them would reset @@ROWCOUNT.
            const string sql = $"UPDATE TabCisOrg_EXT SET _RaynetCompanyId = @RaynetCompanyId WHERE ID = @ID\r\n" +
                                "IF @@ROWCOUNT = 0\r\n" +
                                "    INSERT TabCisOrg_EXT (ID, _RaynetCompanyId) VALUES(@ID, @RaynetCompanyId)";

            #pragma warning disable CA2100
            await using SqlCommand cmd = new SqlCommand(sql, connection)
            {
                CommandType = CommandType.Text,
            };

            cmd.Parameters.Add(new SqlParameter("@RaynetCompanyId", SqlDbType.Int) { Value = companyId });
            cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int) { Value = idOrganizace });

            await cmd.ExecuteNonQueryAsync(ct);
        }

        public async Task<int?> UpsertAsync(OrganizaceBase organizace, List<MapovaniUzivAtributu> mapovani, CancellationToken ct)
        {
            await using var connection = Connection();
            await connection.OpenAsync(ct);

            // The DIČ check runs before BEGIN TRANSACTION, so a rejected @DIC writes nothing. The
            // new-row branch reads its number range from TabHGlob, falling back to 1 and
            // int.MaxValue (2147483647) when a bound is NULL, and asks hp_NajdiPrvniVolny for the
            // first free CisloOrg. @ISOZeme is the text before the first digit of @DIC. For
            // example, 'CZ12345678' has its first digit at position 3, which gives 'CZ'. Both
            // '12345678' and a DIČ with no digit give an empty prefix, which falls back to 'CZ'.
            string sql = $"DECLARE @IdOrg INT, @CisloOrg INT, @JeNovyZaznam BIT = 0\r\n\r\n" +
                                "SELECT @IdOrg = co.ID, @CisloOrg = co.CisloOrg\r\n" +
                                "    FROM TabCisOrg_EXT coe\r\n" +
                                    "    INNER JOIN TabCisOrg co ON co.ID = coe.ID\r\n" +
                                "    WHERE _RaynetCompanyId = @_RaynetCompanyId                   \r\n\r\n" +
                                $"DECLARE @ErrNo INT\r\nEXEC dbo.hp_VAT_ID_kontrola @DIC, @ErrNo OUT\r\nIF @ErrNo <> 0\r\nBEGIN\r\n    RAISERROR(N'Chyba při kontrole DIČ.', 16, 1)\r\n    RETURN\r\nEND\r\n\r\nBEGIN TRY\r\nBEGIN TRANSACTION\r\n" +
                                "IF @IdOrg IS NULL\r\n"+
                                "BEGIN\r\n" +
                                    "    DECLARE @CisloOrgMin INT, @CisloOrgMax INT\r\n" +
                                    "    SELECT @CisloOrgMin = ISNULL(CisloOrgMin, 1), @CisloOrgMax = ISNULL(CisloOrgMax, 2147483647) FROM TabHGlob\r\n" +
                                    "    \r\n" +
                                    "    EXEC @CisloOrg = dbo.hp_NajdiPrvniVolny N'TabCisOrg', N'CisloOrg', @CisloOrgMin, @CisloOrgMax, N'', 1 \r\n\r\n" +

                                    "    INSERT INTO TabCisOrg\r\n" +
                                    "        (CisloOrg, Stav, JeOdberatel,\r\n" +
                                     "        PravniForma, RezimPenalizace, Penale, KonsolidaceStatu, Legislativa,\r\n" +
                                     "        PZ2Vstup, PZ2Vystup, AutoUPOMPF_JakaMena, AutoUPOMPF_Upominat, AutoUPOMPF_UpomPo,\r\n" +
                                     "        AutoUPOMPF_UpomOd, AutoUPOMPF_Penalizovat, AutoUPOMPF_PenalPo, AutoUPOMPF_PenalOd,\r\n" +
                                     "        BlokovaniEditoru)\r\n" +
                                     "    VALUES\r\n" +
                                     "        (@CisloOrg, 0, (SELECT Organizace_SynchPouzeOdberatele FROM GTabRaynetKonektor_Konfigurace),\r\n" +
                                     "        0,0,0,0,0,\r\n"+
                                     "        0,0,0,1,0,\r\n"+
                                     "        0,1,0,0,\r\n"+
                                     "        @IdUzivKonektoru)                 \r\n" +
                                    "    SET @IdOrg = SCOPE_IDENTITY()\r\n" +
                                    "    SET @JeNovyZaznam = 1\r\n" +
                                "END\r\n\r\n" +
                                "IF NOT EXISTS(SELECT * FROM TabCisOrg_EXT WHERE ID = @IdOrg)                    \r\n" +
                                "    INSERT TabCisOrg_EXT (ID) VALUES(@IdOrg)\r\n\r\n" +
                                "UPDATE TabCisOrg_EXT \r\n" +
                                "    SET _RaynetCompanyId = @_RaynetCompanyId,\r\n" +
                                "        _RaynetState = @_RaynetState,\r\n" +
                                "        _RaynetRating = @_RaynetRating,\r\n" +
                                "        _RaynetRole = @_RaynetRole\r\n        " +
                                $"{organizace.UzivSloupceToUpdateDB(CarkuPred: true)}\r\n" +
                                "    WHERE ID = @IdOrg             \r\n\r\n" +

                                // Vytvori/updatne se zaznam v DIC.
                                "SET @DIC = NULLIF(@DIC, N'') \r\n" +
                                "DECLARE @ISOZeme NVARCHAR(3) = ISNULL(NULLIF(LEFT(@DIC, ISNULL(NULLIF(PATINDEX('%[0-9]%', @DIC), 0), 1) - 1), N''), N'CZ')\r\n" +
                                "IF (@DIC IS NOT NULL AND NOT EXISTS(SELECT * FROM TabDICOrg d WHERE d.CisloOrg = @CisloOrg AND ISOZeme = @ISOZeme AND DIC = @DIC) )\r\n" +
                                    "INSERT INTO TabDICOrg(CisloOrg, ISOZeme, DIC)\r\n" +
                                    "VALUES(@CisloOrg, @ISOZeme, @DIC) \r\n\r\n" +
                                "-- Minimalne DIC se musi doupdatovat\r\n" +
                                "UPDATE TabCisOrg\r\n" +
                                "SET Nazev = @Nazev,\r\n" +
                                "    Stav = ISNULL(@Stav, Stav),\r\n" +
                                "    ICO = @ICO,\r\n" +
                                "    DIC = @DIC,\r\n" +
                                "    OdpOs = (SELECT cze.ID FROM TabCisZam_EXT cze WHERE cze._RaynetUserAccountId = @RaynetOwnerId),\r\n" +
                                "    Zmenil = SUSER_SNAME(),\r\n" +
                                "    DatZmeny = GETDATE(),\r\n"+
                                "\tBlokovaniEditoru = IIF(@JeNovyZaznam = 1, NULL, BlokovaniEditoru),\r\n" +
                                "    PravniForma = CASE WHEN @PravniForma = 0 THEN 0\r\n" +
                                "                        WHEN @PravniForma > 0 AND PravniForma = 0 THEN @PravniForma\r\n" +
                                "                        ELSE PravniForma\r\n" +
                                "                END\r\n" +
                                "WHERE ID = @IdOrg\r\n" +
                                "COMMIT TRANSACTION\r\n" +
                                "END TRY\r\nBEGIN CATCH  \r\n" +
                                "\tIF @@TRANCOUNT <> 0\r\n" +
                                "\t\tROLLBACK TRANSACTION;\r\n   " +
                                "\t;THROW;\r\nEND CATCH \r\n\r\n" +
                                "SELECT @IdOrg";

            // In the batch, Stav keeps its current value when @Stav is NULL. PravniForma is set to
            // 0 when @PravniForma is 0, is set to @PravniForma only when it is positive and the
            // stored value is 0, and is kept otherwise. OdpOs becomes NULL when no employee has
            // @RaynetOwnerId, and the statement fails when more than one employee has it. The
            // CATCH block rolls back and rethrows, so no partial writes remain.
            await using SqlCommand cmd = new SqlCommand(sql, connection)
            {
                CommandType = CommandType.Text,
            };

            cmd.Parameters.Add(new SqlParameter("@Nazev", SqlDbType.NVarChar) { Value = DbNullIfNull(organizace.Nazev) });
            cmd.Parameters.Add(new SqlParameter("@Stav", SqlDbType.Int) { Value = DbNullIfNull(organizace.Stav) });
            cmd.Parameters.Add(new SqlParameter("@ICO", SqlDbType.NVarChar) { Value = DbNullIfNull(organizace.ICO) });
            cmd.Parameters.Add(new SqlParameter("@DIC", SqlDbType.NVarChar) { Value = DbNullIfNull(organizace.DIC) });
            cmd.Parameters.Add(new SqlParameter("@PravniForma", SqlDbType.Int) { Value = DbNullIfNull(organizace.PravniForma) });
            cmd.Parameters.Add(new SqlParameter("@RaynetOwnerId", SqlDbType.Int) { Value = DbNullIfNull(organizace.RaynetOwnerId) });
            cmd.Parameters.Add(new SqlParameter("@_RaynetState", SqlDbType.Int) { Value = DbNullIfNull(organizace.RaynetState) });
            cmd.Parameters.Add(new SqlParameter("@_RaynetRating", SqlDbType.NVarChar) { Value = DbNullIfNull(organizace.RaynetRating) });
            cmd.Parameters.Add(new SqlParameter("@_RaynetCompanyId", SqlDbType.Int) { Value = DbNullIfNull(organizace.RaynetCompanyId) });
            cmd.Parameters.Add(new SqlParameter("@_RaynetRole", SqlDbType.Int) { Value = DbNullIfNull(organizace.RaynetRole) });
            // New rows are inserted with BlokovaniEditoru set to this value. The final UPDATE then
            // sets it to NULL, but only when @JeNovyZaznam is 1.
            cmd.Parameters.Add(new SqlParameter("@IdUzivKonektoru", SqlDbType.Int) { Value = _globalSetting.IdUzivKonektoru });

            // Adds one parameter per UzivSloupce entry, named @ plus the key, for the text that
            // UzivSloupceToUpdateDB splices into the TabCisOrg_EXT update.
            foreach (KeyValuePair<string, object?> item in organizace.UzivSloupce)
            {
                // The SQL type comes from the first mapping whose SystemovyHelios equals the key,
                // converted by DBPrevod. First() throws InvalidOperationException when no mapping
                // matches, so every key in UzivSloupce needs a mapping entry.
                cmd.Parameters.Add(new SqlParameter("@" + item.Key, DBPrevod(mapovani.Where(x => x.SystemovyHelios == item.Key).Select(x => x.DatTypHelios).First()))
                { Value = DbNullIfNull(item.Value) });
            }

            // The scalar is the value of the final SELECT @IdOrg, turned into the nullable result
            // by NullIfDBNull_Int.
            return NullIfDBNull_Int(await cmd.ExecuteScalarAsync(ct));
        }

        public async Task<int?> UpdatePouzeRaynetichAtrAsync(OrganizaceBase organizace, CancellationToken ct)
        {
            await using var connection = Connection();
            await connection.OpenAsync(ct);

            string sql = "DECLARE @IdOrg INT\r\n\r\n" +

                        "SELECT @IdOrg = co.ID\r\n" +
                        "    FROM TabCisOrg_EXT coe\r\n" +
                        "    INNER JOIN TabCisOrg co ON co.ID = coe.ID\r\n" +
                        "    WHERE _RaynetCompanyId = @_RaynetCompanyId                   \r\n\r\n" +

                        "IF @IdOrg IS NOT NULL\r\n" +
                        "BEGIN\r\n" +
                            "    IF NOT EXISTS(SELECT * FROM TabCisOrg_EXT WHERE ID = @IdOrg)                    \r\n" +
                            "        INSERT TabCisOrg_EXT (ID) VALUES(@IdOrg)\r\n\r\n" +
                            "    UPDATE TabCisOrg_EXT \r\n" +
                            "        SET _RaynetCompanyId = @_RaynetCompanyId,\r\n" +
                            "            _RaynetState = @_RaynetState,\r\n" +
                            "            _RaynetRating = @_RaynetRating,\r\n" +
                            "            _RaynetRole = @_RaynetRole\r\n" +
                            "        WHERE ID = @IdOrg  \r\n" +
                        "END\r\n" +
                        "SELECT @IdOrg";

            #pragma warning disable CA2100
            await using SqlCommand cmd = new SqlCommand(sql, connection)
            {
                CommandType = CommandType.Text,
            };

            cmd.Parameters.Add(new SqlParameter("@_RaynetState", SqlDbType.Int) { Value = DbNullIfNull(organizace.RaynetState) });
            cmd.Parameters.Add(new SqlParameter("@_RaynetRating", SqlDbType.NVarChar) { Value = DbNullIfNull(organizace.RaynetRating) });
            cmd.Parameters.Add(new SqlParameter("@_RaynetCompanyId", SqlDbType.Int) { Value = DbNullIfNull(organizace.RaynetCompanyId) });
            cmd.Parameters.Add(new SqlParameter("@_RaynetRole", SqlDbType.Int) { Value = DbNullIfNull(organizace.RaynetRole) });

            return NullIfDBNull_Int(await cmd.ExecuteScalarAsync(ct));
        }

        /// <summary>
        /// Sets Stav to 2 on every TabCisOrg row whose extension row carries companyId. When
        /// nothing matches, no row changes and no error is raised.
        /// </summary>
        public async Task UpdateNaStavZakazanaOrganizaceAsync(int companyId, CancellationToken ct)
        {
            await using var connection = Connection();
            await connection.OpenAsync(ct);

            const string sql = $"UPDATE co\r\n" +
                                "SET Stav = 2\r\n" +
                                "FROM TabCisOrg_EXT coe\r\n" +
                                "INNER JOIN TabCisOrg co ON co.ID = coe.ID\r\n" +
                                "WHERE _RaynetCompanyId = @_RaynetCompanyId                    ";

            #pragma warning disable CA2100
            await using SqlCommand cmd = new SqlCommand(sql, connection)
            {
                CommandType = CommandType.Text,
            };

            cmd.Parameters.Add(new SqlParameter("@_RaynetCompanyId", SqlDbType.Int) { Value = DbNullIfNull(companyId) });

            await cmd.ExecuteNonQueryAsync(ct);
        }

        /// <summary>
        /// Passed to NactiZaznamyKeZpracovaniAsync to name the entity whose records are loaded.
        /// </summary>
        private const Entita _entita = Entita.Organizace;
        /// <summary>
        /// The main table name, shared by NactiZLoguAsync and PridejUzivSloupceAsync.
        /// </summary>
        private const string _hlavniTabulka = "TabCisOrg";
        private readonly ILogger<SqlOrganizaceService> _logger = logger;

        /// <summary>
        /// Table-qualified columns of the main and extension tables. Together with the mapping,
        /// they are given to VytvorWhereProZajmoveAtributyLogu to build the where fragment in
        /// NactiZLoguAsync.
        /// </summary>
        private readonly List<string> _lAtributyStandart =
        [
            "TabCisOrg.ID",
            "TabCisOrg.Stav",
            "TabCisOrg.Nazev",
            "TabCisOrg.JeOdberatel",
            "TabCisOrg.ICO",
            "TabCisOrg.PravniForma",
            "TabCisOrg.DIC",
            "TabCisOrg.OdpOs",
            
            "TabCisOrg_EXT._RaynetState",
            "TabCisOrg_EXT._RaynetRating",
            "TabCisOrg_EXT._RaynetRole",
        ];

        /// <summary>
        /// Builds two selects with the same output columns, plus a where fragment, and hands all
        /// three to NactiZaznamyKeZpracovaniAsync, which picks and runs them. sqlS reads TabCisOrg
        /// directly and keeps only rows with JeNovaVetaEditor = 0 and Stav = 0. When
        /// Organizace_SynchPouzeOdberatele is 1, it also keeps only rows with JeOdberatel = 1.
        /// RaynetOwnerId falls back to the configuration's VychoziOwnerId when the responsible
        /// employee has no account id.
        /// </summary>
        public async Task<List<OrganizaceDB>> NactiZLoguAsync(int idProbihajiciBeh, bool jeServis, List<MapovaniUzivAtributu> mapovani, CancellationToken ct)
        {
            string sqlS = $"SELECT DISTINCT\r\n" +
                        "    JeDelete = 0,\r\n" +
                        "    co.Id,\r\n" +
                        "    co.Stav,\r\n" +
                        "    co.Nazev,\r\n" +
                        "    co.ICO,\r\n" +
                        "    co.DIC,\r\n" +
                        "    PravniForma,\r\n" +
                        "    RaynetOwnerId = ISNULL(cze._RaynetUserAccountId, k.VychoziOwnerId),\r\n" +
                        "    RaynetCompanyId = coe._RaynetCompanyId,\r\n" +
                        "    RaynetState = coe._RaynetState,\r\n" +
                        "    RaynetRating = coe._RaynetRating,\r\n" +
                        "    RaynetRole = coe._RaynetRole\r\n" +
                        "FROM TabCisOrg co\r\n" +
                        "LEFT JOIN TabCisOrg_EXT coe ON coe.ID = co.ID\r\n" +
                        "LEFT JOIN TabCisZam_EXT cze ON cze.ID = co.OdpOs\r\n" +
                        "LEFT JOIN GTabRaynetKonektor_Konfigurace k ON (1 = 1)\r\n" +
                        "WHERE co.JeNovaVetaEditor = 0 AND co.Stav = 0 AND \r\n" + 
                            "    ((k.Organizace_SynchPouzeOdberatele = 1 AND co.JeOdberatel = 1) OR k.Organizace_SynchPouzeOdberatele = 0)";

            // The joins ON (1 = 1) in both selects attach the single configuration row to every
            // row.
            string where = VytvorWhereProZajmoveAtributyLogu(_hlavniTabulka, _lAtributyStandart, mapovani);

            // Reads from #GTabRaynetKonektor_ZaznamyKOdeslani, which must already exist on the
            // connection where this SQL runs. A listed ID with no TabCisOrg row is returned with
            // JeDelete = 1 and Id taken from t.IDvTab. Existing rows pass the same customer filter
            // as sqlS, but Stav matters only for Akce 'I'. For example, Akce 'U' with Stav 2 is
            // kept, while Akce 'I' with Stav 2 is dropped.
            string sqlWithDocasna = $"SELECT DISTINCT\r\n" +
                        "    JeDelete = IIF(co.ID IS NULL, 1, 0),\r\n" +
                        "    Id = t.IDvTab,\r\n" +
                        "    co.Stav,\r\n" +
                        "    co.Nazev,\r\n" +
                        "    co.ICO,\r\n" +
                        "    co.DIC,\r\n" +
                        "    PravniForma,                \r\n" +
                        "    RaynetOwnerId = ISNULL(cze._RaynetUserAccountId, k.VychoziOwnerId),\r\n" +
                        "    RaynetCompanyId = coe._RaynetCompanyId,\r\n" +
                        "    RaynetState = coe._RaynetState,\r\n" +
                        "    RaynetRating = coe._RaynetRating,\r\n" +
                        "    RaynetRole = coe._RaynetRole\r\n" +
                        "FROM #GTabRaynetKonektor_ZaznamyKOdeslani t\r\n" +
                        "LEFT JOIN TabCisOrg co ON (co.ID = t.IDvTab)\r\n" +
                        "LEFT JOIN TabCisOrg_EXT coe ON coe.ID = co.ID\r\n" +
                        "LEFT JOIN TabCisZam_EXT cze ON cze.ID = co.OdpOs\r\n" +
                        "LEFT JOIN GTabRaynetKonektor_Konfigurace k ON (1 = 1)\r\n" +
                        "WHERE co.ID IS NULL OR\r\n" + 
                        "    (\r\n" +
                        "    co.JeNovaVetaEditor = 0 AND\r\n" +
                        "    ((k.Organizace_SynchPouzeOdberatele = 1 AND co.JeOdberatel = 1) OR k.Organizace_SynchPouzeOdberatele = 0)\r\n" +
                        "    AND NOT (t.Akce = N'I' AND co.Stav <> 0)\r\n" +
                        "    )";

            return await NactiZaznamyKeZpracovaniAsync<OrganizaceDB>(
                idProbihajiciBeh,
                _entita,
                jeServis,
                sqlS,
                where,
                sqlWithDocasna,
                _hlavniTabulka,
                ct);
        }

        /// <summary>
        /// Forwards to the shared overload, supplying this entity's main table name.
        /// </summary>
        public async Task PridejUzivSloupceAsync(List<OrganizaceDB> lZaznamy, List<MapovaniUzivAtributu> mapovani, CancellationToken ct)
        {
            await this.PridejUzivSloupceAsync(lZaznamy, _hlavniTabulka, mapovani, ct);
        }
        /// <summary>
        /// Returns null when no extension row with companyId joins to a TabCisOrg row, and takes
        /// the first row when several do. Otherwise it adds the mapped user columns of that
        /// organisation to UzivSloupce.
        /// </summary>
        public async Task<OrganizaceBase?> NactiZaznamByRaynetIdAsync(int companyId, List<MapovaniUzivAtributu> mapovani, CancellationToken ct)
        {
            await using var connection = Connection();
            await connection.OpenAsync(ct);

            var parms = new { RaynetCompanyId = companyId };

            string sql = "SELECT\r\n" +
                    "    co.ID,\r\n" +
                    "    co.Stav,\r\n" +
                    "    co.Nazev,\r\n" +
                    "    co.ICO,\r\n" +
                    "    co.DIC,\r\n" +
                    "    PravniForma,\r\n" +
                    "    RaynetOwnerId = ISNULL(cze._RaynetUserAccountId, k.VychoziOwnerId),\r\n" +
                    "    RaynetCompanyId = coe._RaynetCompanyId,\r\n" +
                    "    RaynetState = coe._RaynetState,\r\n" +
                    "    RaynetRating = coe._RaynetRating,\r\n" +
                    "    RaynetRole = coe._RaynetRole\r\n" +
                    "FROM TabCisOrg_EXT coe \r\n" +
                    "INNER JOIN TabCisOrg co on co.ID = coe.ID \r\n" +
                    "LEFT JOIN TabCisZam_EXT cze ON cze.ID = co.OdpOs\r\n" +
                    "LEFT JOIN GTabRaynetKonektor_Konfigurace k ON (1 = 1)\r\n" +   
                    "WHERE coe._RaynetCompanyId = @RaynetCompanyId";

            // Dapper maps result columns to OrganizaceBase by name. Buffered reads all rows before
            // returning, so the reader is closed before the second command runs on the same
            // connection.
            IEnumerable<OrganizaceBase> org = await connection.QueryAsync<OrganizaceBase>(new CommandDefinition(sql, parms, flags: CommandFlags.Buffered, cancellationToken: ct));
            OrganizaceBase? organizace = org.FirstOrDefault();

            if (organizace == null)
                return null;

            if (mapovani.Count > 0)
            {
                // Builds the column list from the mapping, bracketing each name and doubling any
                // ']' so that a name cannot end the identifier early. For example, a]b becomes
                // [a]]b].
                sql = "SELECT " + string.Join(",", mapovani.Select(x => "[" + x.SystemovyHelios.Replace("]", "]]") + "]")) + $"                             \r\n" +
                        $"FROM TabCisOrg_EXT \r\n" +
                        $"WHERE ID = @IdOrg";

                #pragma warning disable CA2100
                // lze ignorovat jelikoz string.Join vraci pouze nazev sloupce z metadat
                await using SqlCommand cmd = new SqlCommand(sql, connection);
                #pragma warning restore CA2100 // Review SQL queries for security vulnerabilities
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Add(new SqlParameter("@IdOrg", SqlDbType.Int) { Value = organizace.Id });
                
                await using SqlDataReader reader = await cmd.ExecuteReaderAsync(ct);
                // When no TabCisOrg_EXT row has the ID, UzivSloupce stays unchanged. Only the
                // first row is read.
                bool cont = await reader.ReadAsync(ct);

                if (cont)
                {
                    // Each value is keyed by the column name the reader reports and passed through
                    // NullIfDBNull_Obj before it is stored.
                    for (int i = 0; i < reader.FieldCount; i++)
                        organizace.UzivSloupce.Add(reader.GetName(i), NullIfDBNull_Obj(reader.GetValue(i)));
                }
            }
            return organizace;
        }

        public async Task SmazByRayIdAsync(int companyId, CancellationToken ct)
        {
            await using var connection = Connection();
            await connection.OpenAsync(ct);

            const string sql = $"DECLARE @IdOrg INT = \r\n" +
                            "    (\r\n" +
                                "        SELECT coe.ID\r\n" +
                                "        FROM TabCisOrg_EXT coe\r\n" +
                                "        WHERE _RaynetCompanyId = @_RaynetCompanyId\r\n" +
                            "    )\r\n\r\n" +
                            "BEGIN TRAN\r\n" +
                            "EXEC dbo.hp_TabCisOrg_BeforeDelete @IdOrg\r\n" +
                            "/*EXT_*/DELETE TabCisOrg_EXT WHERE ID=@IdOrg \r\n" +
                            "DELETE TabCisOrg WHERE ID=@IdOrg\r\n\r\n\r\n" +
                            "--Stačí až zde, cizí klíče to kdyžtak nedovolí smazat\r\n" +
                            "IF @@ERROR<>0 \r\n" +
	                        "BEGIN \r\n\t" +
		                    "ROLLBACK \r\n\t" +
		                    "RETURN \r\n" +
	                        "END\r\n" +
                            "COMMIT                 ";

            await using SqlCommand cmd = new SqlCommand(sql, connection)
            {
                CommandType = CommandType.Text,
            };

            cmd.Parameters.Add(new SqlParameter("@_RaynetCompanyId", SqlDbType.Int) { Value = DbNullIfNull(companyId) });

            await cmd.ExecuteNonQueryAsync(ct);
        }

        /// <summary>
        /// Returns the input ids that no TabCisOrg_EXT row carries in _RaynetCompanyId, each at
        /// most once. An empty input returns an empty list without opening a connection.
        /// </summary>
        public async Task<List<int>> ZjistiNesparovane(List<int> companyIds, CancellationToken ct)
        {
            var companyIdsOut = new List<int>();
            if (companyIds.Count == 0)
                return companyIdsOut;

            await using var connection = Connection();
            await connection.OpenAsync(ct);

            // 1) create temp table
            string sql = @"CREATE TABLE #CompanyIds
(
    ID int NOT NULL PRIMARY KEY
);";

            // The temp table belongs to this connection's session, so the insert and select
            // commands below must use the same open connection.
            await using (var createCmd = new SqlCommand(sql, connection))
                await createCmd.ExecuteNonQueryAsync(ct);
            
            //  2) insert in chunks
            const int chunkSize = 1000;

            // Distinct is needed because the primary key would reject a duplicate id and fail the
            // insert. Chunks of 1000 match SQL Server's limit of 1000 rows per VALUES list. For
            // example, 2500 distinct ids produce inserts of 1000, 1000 and 500 rows.
            foreach (var chunk in companyIds.Distinct().Chunk(chunkSize))
            {
                // The ids are ints formatted into the text, so each value contains only digits and
                // an optional minus sign.
                sql = "INSERT INTO #CompanyIds(ID)\r\nVALUES " +
                        string.Join(",", chunk.Select(id => $"({id})")) + ";";

                await using (var insertCmd = new SqlCommand(sql, connection))
                    await insertCmd.ExecuteNonQueryAsync(ct);
            }

            sql = @"SELECT c.ID
FROM #CompanyIds c
WHERE NOT EXISTS
(
    SELECT *
    FROM TabCisOrg_EXT coe
    WHERE coe._RaynetCompanyId = c.ID
);";

            await using var selectCmd = new SqlCommand(sql, connection);

            await using var reader = await selectCmd.ExecuteReaderAsync(ct);

            while (await reader.ReadAsync(ct))
            {
                // Column 0 is c.ID from #CompanyIds, declared NOT NULL, so GetInt32 gets a value
                // on every row.
                companyIdsOut.Add(reader.GetInt32(0));
            }

            return companyIdsOut;
        }
    }
}
