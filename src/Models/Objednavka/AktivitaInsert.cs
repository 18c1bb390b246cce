/*
 * Activity record built from a Raynet sales order by RaynetObjednavkaDetail.ToHelios, holding its
 * description, date, Raynet ids, category and subject id along with the inherited custom columns.
 */
namespace Evsalix.RaynetKonektor.Models.Objednavka
{
    public class AktivitaInsert : ZaznamBase
    {
        public string Popis { get; set; } = string.Empty;
        public DateTime? DatumJednaniOd { get; set; }
        public int? RaynetCompanyId { get; set; }
        public int? RaynetSalesOrderId { get; set; }
        public int? RaynetUserAccountId { get; set; }
        public string? Kategorie { get; set; }
        public int? IdPredmetuAktivity { get; set; }
    }
}
