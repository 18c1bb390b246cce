/*
 * Goods group record implementing IZaznamBase, so the SqlBaseService helpers can attach user
 * columns and documents to it by Id. The first properties are extra settings. The connector region
 * mirrors ObchodPortal_SkupinyZbozi and initializes UzivSloupce and Dokumenty to empty
 * collections, so those helpers can add to them without null checks.
 */
using Evsalix.RaynetKonektor.Models.Dokument;

namespace Evsalix.RaynetKonektor.Models.Entity.KmenoveSkupiny
{
    public class SkupinyZbozi : IZaznamBase
    {
        public string TypCiselniku { get; set; }
        public bool DetailniUloha { get; set; }
        public int UzivSkupinaZbozi { get; set; }

        //ikdyž to spí na standardní, tak jsem nechtěl Id spojovat s jinými neSTD procedurami...
        public int? CiselnikTtxPoznamky { get; set; }

        #region konektorová část
        public int Id { get; set; }
        public int RodicId { get; set; }
        public string KodVcetneVnoreni { get; set; }
        public string Nazev { get; set; }
        public bool JeMasterCiselnik { get; set; }
        public bool JeNejnizsi { get; set; }
        public bool JeHlavni { get; set; }
        public bool JeKombinovany { get; set; }
        public string? Poznamka { get; set; }
        public int Vnoreni { get; set; }
        public Dictionary<string, object> UzivSloupce { get; set; } = new Dictionary<string, object>();
        public List<DokumentBase> Dokumenty { get; set; } = new List<DokumentBase>();
        #endregion
    }
}
