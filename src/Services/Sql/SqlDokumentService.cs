/*
 * Stores an uploaded document in TabDokumenty, links it to a record through TabDokumVazba, and
 * records its Raynet attachment ID in TabDokumenty_EXT. All three writes run in one batch inside
 * one transaction, and the new document ID is returned.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Dapper;
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Services.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
namespace Evsalix.RaynetKonektor.Services.Sql
{
    public class SqlDokumentService : SqlBaseService
    {
        private readonly ILogger<SqlDokumentService> _logger;
        public SqlDokumentService(IOptions<DatabaseSettings> optionsD, ILogger<SqlDokumentService> logger, IOptions<GlobalSettings> optionsG) : base(optionsD, optionsG)
        {
            _logger = logger;
        }

        /// <summary>
        /// Uloží dokument do DB a vlákne do záznamu
        /// </summary>
        /// <param name="identVazby">Druh vazby dokumentu (TabDokumVazba.IdentVazby)</param>
        /// <param name="idTab">ID záznamu, ke kterému se dokument váže</param>
        public async Task<int> UlozDokumentDoDBAsync(string popis, string jmenoACesta, long velikostSouboru, byte[] dataDokument, int identVazby, int idTab, int raynetAttachmentId, CancellationToken ct)
        {
            // A null input is turned into an empty array so that the Length check below works. An
            // empty document is then sent as NULL and not as zero bytes.
            if (dataDokument == null)
                dataDokument = new byte[0];
            
            // používáme using, aby u SqlCommand proběhlo DisposeAsync()
            using (SqlConnection connection = Connection())
            {
                await connection.OpenAsync(ct);

                // The order matters: SCOPE_IDENTITY is read after the first insert, and the link
                // and the EXT row both use that ID. Any error jumps to CATCH, which rolls back the
                // open transaction and rethrows, so nothing is committed and the caller gets a
                // SqlException. The SELECT @Id result set is the value the command returns.
                var query = @"DECLARE @Id INT
BEGIN TRY
BEGIN TRANSACTION
INSERT TabDokumenty
  (Popis, JmenoACesta, VseobDok, TiskArchiv, SledovatHistorii, ZobrazovatNahled, SignedDocType, TypFormulare, VelikostSouboru, Dokument)
VALUES
  (@Popis, @JmenoACesta, 1, 0, 0, 1, 0, 0, @VelikostSouboru, @Dokument)
IF @@ERROR <> 0
BEGIN
    RAISERROR('Nepodařilo se založit dokument', 16, 1)
    RETURN
END
SET @Id = SCOPE_IDENTITY()
INSERT TabDokumVazba(IdTab, IdentVazby, IdDok)
VALUES(@IdTab, @IdentVazby, @Id) 
IF @@ERROR <> 0
BEGIN
    DECLARE @Err NVARCHAR(MAX) = CONCAT('Nepodařilo se založit vazbu dokumentu.', 'IdTab: ', @IdTab, 'IdentVazby: ', @IdentVazby, 'IdDok:', @Id)  
    RAISERROR(@Err, 16, 1)
    RETURN
END
SELECT @Id

UPDATE TabDokumenty_EXT SET _RaynetAttachmentId = @_RaynetAttachmentId WHERE ID = @Id
IF @@ROWCOUNT = 0
    INSERT TabDokumenty_EXT (ID, _RaynetAttachmentId) VALUES(@Id, @_RaynetAttachmentId)
COMMIT TRANSACTION
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0
        ROLLBACK TRANSACTION
    ;THROW;
END CATCH                    ";

                await using SqlCommand cmd = new SqlCommand(query, connection);
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Add(new SqlParameter("@_RaynetAttachmentId", SqlDbType.Int) { Value = raynetAttachmentId });
                cmd.Parameters.Add(new SqlParameter("@IdentVazby", SqlDbType.Int) { Value = identVazby });
                cmd.Parameters.Add(new SqlParameter("@IdTab", SqlDbType.Int) { Value = idTab });
                // Popis and JmenoACesta are declared as NVarChar with size 255.
                cmd.Parameters.Add(new SqlParameter("@Popis", SqlDbType.NVarChar, 255) { Value = popis });
                cmd.Parameters.Add(new SqlParameter("@JmenoACesta", SqlDbType.NVarChar, 255) { Value = jmenoACesta });
                cmd.Parameters.Add(new SqlParameter("@VelikostSouboru", SqlDbType.BigInt) { Value = velikostSouboru });
                // A conditional between DBNull.Value and byte[] compiles here because its target,
                // SqlParameter.Value, is of type object.
                cmd.Parameters.Add(new SqlParameter("@Dokument", SqlDbType.VarBinary) {Value = (dataDokument.Length == 0 ? DBNull.Value : dataDokument) });
                
                // ExecuteScalarAsync returns the first column of the first row of the first result
                // set, which is the @Id from SELECT @Id. Convert.ToInt32 then turns that value
                // into the returned int.
                var result = await cmd.ExecuteScalarAsync(ct);
                return Convert.ToInt32(result); // Převede výsledek na int
            }
        }
    }
}
