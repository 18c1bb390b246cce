/*
 * Plain data holder for a nested goods group. RodicId and ParentSkupinaZbozi reference other
 * groups, and Vnoreni pairs with KodVcetneVnoreni.
 */
namespace Evsalix.RaynetKonektor.Models.Entity.KmenoveSkupiny
{
    public class KKCenaSkupinyZboziPortal
    {
        public int Id { get; set; }
        public int RodicId { get; set; }
        public string KodVcetneVnoreni { get; set; }
        public string Nazev { get; set; }
        public int DruhCiselniku { get; set; }
        public bool JeMasterCiselnik { get; set; }
        public int ParentSkupinaZbozi { get; set; }
        public int Vnoreni { get; set; }
    }
}
