/*
 * Downloads a file from Raynet and stores its bytes in the database. The HTTP service first
 * fetches the file's metadata by id, and that metadata drives the download. The SQL service then
 * saves the name, size, data and the links to the owning record and the Raynet attachment, and its
 * integer result goes back to the caller.
 */
using Evsalix.RaynetKonektor.Models.Dokument.Raynet;
using Evsalix.RaynetKonektor.Services.HttpVolani;
using Evsalix.RaynetKonektor.Services.Sql;
using Evsalix.RaynetKonektor.Staticke;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Evsalix.RaynetKonektor.Services.Entity
{
    public class DokumentService
    {
        private readonly ILogger<DokumentService> _logger;
        private readonly SqlDokumentService _sql;
        private readonly HttpVolaniDokumentService _httpVolani;

        private const string _popis = "Dokument";

        public DokumentService(ILogger<DokumentService> logger, SqlDokumentService sql, HttpVolaniDokumentService httpVolani)
        {
            _logger = logger;
            _sql = sql;
            _httpVolani = httpVolani;
        }

        /// <summary>
        /// Stáhne soubor z Raynetu a uloží jeho binární data do DB
        /// </summary>
        public async Task<int> StahniAUlozDokumentKlasikAsync(int fileId, int attachmentId, int identVazby, int idTab, CancellationToken ct)
        {
            //Informace o souboru
            RaynetFileHeaderMetaInfo metaInfo = await _httpVolani.ApiZiskejMetaInfoAsync(_popis, fileId, ct);

            //Stažení souboru
            byte[] data = await _httpVolani.ApiStahniSouborKlasikAsync(_popis, metaInfo, ct);

            //Uložení do db
            return await _sql.UlozDokumentDoDBAsync(metaInfo.FileName, metaInfo.FileName, metaInfo.FileSize, data, identVazby, idTab, attachmentId, ct);
        }

        /// <summary>
        /// Klasický způsob. Je vhodný pro menší soubory (do cca 5 MB)
        /// </summary>
        public async Task<int> UlozDokumentDoDBAsync(string popis, string jmenoACesta, int velikostSouboru,
                                                     byte[] dataDokument, int identVazby, int idTab,
                                                     int raynetAttachmentId, CancellationToken ct)
        {
            // A direct pass-through to the SQL service for callers that already hold the bytes;
            // the download path above passes the file name as both description and name.
            return await _sql.UlozDokumentDoDBAsync(popis, jmenoACesta, velikostSouboru, dataDokument, identVazby, idTab, raynetAttachmentId, ct);
        }
    }
}
