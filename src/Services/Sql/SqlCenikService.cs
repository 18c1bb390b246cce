/*
 * Loads from the database the price lists that are marked for Raynet, each with two sets of price
 * items, writes a Raynet price list ID back to a price list, and adds user columns by calling the
 * base class with TabCisNC as the main table. Loading runs on one open connection: one query for
 * the price list headers, then two item queries per price list, one after another. The jeServis
 * flag picks between a full state and a daily change. In the full state the items are those valid
 * today and those that expired earlier. In the daily change they are those that start today and
 * those that ended yesterday.
 */
using System.Data;
using Dapper;
using Evsalix.RaynetKonektor.Models.Cenik;
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
namespace Evsalix.RaynetKonektor.Services.Sql
{
    public class SqlCenikService : SqlBaseService
    {
        private readonly ILogger<SqlCenikService> _logger;
        const Models.Entita _entita = Models.Entita.Cenik;
        /// <summary>
        /// Název hlavní tabulky
        /// </summary>
        private const string _hlavniTabulka = "TabCisNC";
        public SqlCenikService(IOptions<DatabaseSettings> optionsD, ILogger<SqlCenikService> logger, IOptions<GlobalSettings> optionsG) : base(optionsD, optionsG)
        {
            _logger = logger;
        }

        /// <summary>
        /// Query count is 1 + 2 × number of price lists. For example, 3 price lists give 7 round
        /// trips. If no price list matches, an empty list is returned after only the header query.
        /// </summary>
        public async Task<List<CenikBase>> NactiCenikyAsync(bool jeServis, CancellationToken ct)
        {
            List<CenikBase> ceniky = new List<CenikBase>();
            
            using (SqlConnection connection = Connection())
            {
                await connection.OpenAsync(ct);

                // The header query has no parameters, so Dapper gets null here. The variable is
                // reused later for the item queries.
                object parametry = null;
                // The INNER JOIN keeps only price lists that have a row in TabCisNC_EXT and a
                // _RaynetDruhCeniku of 2 or 3. The aliases match the CenikBase property names so
                // that Dapper can map the columns.
                var query = $@" SELECT cnc.ID, cnc.Nazev, cnc.CenovaUroven, RaynetDruhCeniku = cnce._RaynetDruhCeniku,RaynetExportCM = cnce._RaynetExportCM, RaynetPriceListId = cnce._RaynetPriceListId, RaynetDPHCM0 = cnce._RaynetDPHCM0
 FROM TabCisNC_EXT  cnce
 INNER JOIN TabCisNC cnc ON cnc.ID = cnce.ID
 WHERE cnce._RaynetDruhCeniku IN(2,3)";
                var data = await connection.QueryAsync<CenikBase>(
                        new CommandDefinition(query, parametry, cancellationToken: ct)
                    );
                ceniky = data.ToList();

                foreach (var item in ceniky)
                {
                    if (jeServis)
                    {
                        // ISNULL turns a missing DatumOd or DatumDo into today, so an open-ended
                        // item counts as valid. For example, DatumOd NULL and DatumDo tomorrow is
                        // included. In both modes, only items whose product has a _RaynetProductId
                        // are returned, and rows with IDZboSklad set are left out.
                        query = @"--vše platné dnes
DECLARE @DatumDnes DATE = CONVERT(DATE,GETDATE())
SELECT nc.ID, RaynetProductId = kze._RaynetProductId, nc.DatumOd, nc.DatumDo, nc.CenaKC, nc.Mena1, nc.CenaVal1,
		nc.Mena2, nc.CenaVal2, nc.Mena3, nc.CenaVal3, nc.Mena4, nc.CenaVal4, nc.Mena5, nc.CenaVal5
FROM TabNC nc 
INNER JOIN TabKmenZbozi_EXT kze ON (kze.ID = nc.IDKmenZbozi AND kze._RaynetProductId IS NOT NULL)
WHERE nc.CenovaUroven = @CenovaUroven AND nc.IDZboSklad IS NULL
AND @DatumDnes BETWEEN ISNULL(nc.DatumOd, @DatumDnes) AND ISNULL(nc.DatumDo, @DatumDnes)                    	";
                    }
                    else
                    {
                        // Only items whose DatumOd, cut to a date, equals today are returned. An
                        // item with DatumOd NULL never matches, because the comparison with NULL
                        // is not true.
                        query = @"--začínají platit dnes
DECLARE @DatumOd DATE = CONVERT(DATE,GETDATE())
SELECT nc.ID, RaynetProductId = kze._RaynetProductId, nc.DatumOd, nc.DatumDo, nc.CenaKC, nc.Mena1, nc.CenaVal1,
		nc.Mena2, nc.CenaVal2, nc.Mena3, nc.CenaVal3, nc.Mena4, nc.CenaVal4, nc.Mena5, nc.CenaVal5
FROM TabNC nc 
INNER JOIN TabKmenZbozi_EXT kze ON (kze.ID = nc.IDKmenZbozi AND kze._RaynetProductId IS NOT NULL)
WHERE nc.CenovaUroven = @CenovaUroven AND nc.IDZboSklad IS NULL
	/*AND ((nc.DatumOd IS NULL AND nc.DatumDo IS NULL) */
		AND CONVERT(DATE,DatumOd) = @DatumOd/*)*/";
                    }                    
                    // The anonymous object's CenovaUroven property binds to @CenovaUroven, so the
                    // items are tied to the price list by its price level and not by its ID.
                    parametry = new { item.CenovaUroven };
                    var polozky = await connection.QueryAsync<PolozkaCenikuDB>(
                            new CommandDefinition(query, parametry, cancellationToken: ct)
                        );
                    // PolozkyOdDnes holds the first set in both modes: all items valid today for
                    // jeServis, otherwise only the items starting today.
                    item.PolozkyOdDnes = polozky.ToList();

                    if (jeServis)
                    {
                        // An item is included only when DatumDo is before today. A NULL DatumDo
                        // makes the comparison not true, so open-ended items never land in this
                        // set.
                        query = @"--položky platné dříve
DECLARE @DatumDnes DATE = CONVERT(DATE,GETDATE())
SELECT nc.ID, RaynetProductId = kze._RaynetProductId, nc.DatumOd, nc.DatumDo, nc.CenaKC, nc.Mena1, nc.CenaVal1,
		nc.Mena2, nc.CenaVal2, nc.Mena3, nc.CenaVal3, nc.Mena4, nc.CenaVal4, nc.Mena5, nc.CenaVal5
FROM TabNC nc 
INNER JOIN TabKmenZbozi_EXT kze ON (kze.ID = nc.IDKmenZbozi AND kze._RaynetProductId IS NOT NULL)
WHERE nc.CenovaUroven = @CenovaUroven AND nc.IDZboSklad IS NULL
AND @DatumDnes > nc.DatumDo               	";
                    }
                    else
                    {
                        // @DatumDo is yesterday's date. For example, a run on the 10th picks items
                        // whose DatumDo falls on the 9th, whatever the time part.
                        query = @"--skončila platnost včera
DECLARE @DatumDo DATE = CONVERT(DATE,DATEADD(day, -1, GETDATE()))
SELECT nc.ID, RaynetProductId = kze._RaynetProductId, nc.DatumOd, nc.DatumDo, nc.CenaKC, nc.Mena1, nc.CenaVal1,
		nc.Mena2, nc.CenaVal2, nc.Mena3, nc.CenaVal3, nc.Mena4, nc.CenaVal4, nc.Mena5, nc.CenaVal5
FROM TabNC nc 
INNER JOIN TabKmenZbozi_EXT kze ON (kze.ID = nc.IDKmenZbozi AND kze._RaynetProductId IS NOT NULL)
WHERE nc.CenovaUroven = @CenovaUroven AND nc.IDZboSklad IS NULL
	/*AND ((nc.DatumOd IS NULL AND nc.DatumDo IS NULL) */
		AND CONVERT(DATE,DatumDo) = @DatumDo/*)*/";
                    }
                    parametry = new { item.CenovaUroven };
                    var polozkyDo = await connection.QueryAsync<PolozkaCenikuDB>(
                            new CommandDefinition(query, parametry, cancellationToken: ct)
                        );
                    // PolozkyDoVcera holds the second set: all expired items for jeServis,
                    // otherwise only the items that ended yesterday.
                    item.PolozkyDoVcera = polozkyDo.ToList();
                }
                
                return ceniky;
            }
        }

        public async Task UpdateRaynetIdAsync(int priceListId, int idCenovaUroven, CancellationToken ct)
        {
            // používáme using, aby u SqlCommand proběhlo DisposeAsync()
            using (SqlConnection connection = Connection())
            {
                await connection.OpenAsync(ct);

                var query = @"UPDATE TabCisNC_EXT SET _RaynetPriceListId = @_RaynetPriceListId WHERE ID = @ID
IF @@ROWCOUNT = 0
    INSERT TabCisNC_EXT (ID, _RaynetPriceListId) VALUES(@ID, @_RaynetPriceListId)";

                await using SqlCommand cmd = new SqlCommand(query, connection);
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Add(new SqlParameter("@_RaynetPriceListId", SqlDbType.Int) { Value = priceListId });
                cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int) { Value = idCenovaUroven });
                await cmd.ExecuteNonQueryAsync(ct);
            }
        }

        /// <summary>
        /// Passes TabCisNC as the main table to the base class overload, which does the actual
        /// work.
        /// </summary>
        public async Task PridejUzivSloupceAsync(List<CenikBase> lZaznamy, List<MapovaniUzivAtributuService.MapovaniUzivAtributu> mapovani, CancellationToken ct)
        {
            await PridejUzivSloupceAsync(lZaznamy, _hlavniTabulka, mapovani, ct);
        }
    }
}
