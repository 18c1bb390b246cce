/*
 * Plain data holder carrying the same tree fields as the connector region of SkupinyZbozi: parent
 * id, nested code, name, flags, optional note and nesting level.
 */
namespace Evsalix.RaynetKonektor.Models.Entity.KmenoveSkupiny
{
    public class ObchodPortal_SkupinyZbozi
    {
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
    }
}
