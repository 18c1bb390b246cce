/*
 * Plain data holder with no logic. Every property is settable, and only Currency is declared
 * nullable among the string properties.
 */
namespace Evsalix.RaynetKonektor.Models.Entity.KmenoveSkupiny
{
    public class KKCenaPortal_SkupinyZbozi
    {
        public int Id { get; set; }
        public int PortalSkupina { get; set; }
        public bool JeQuantity { get; set; }
        public string? Currency { get; set; }
        public int OcenovaciMetoda { get; set; }
        public int ProductIdType { get; set; }
        public string ProductCodeType { get; set; }
        public string ProductCode { get; set; }
        public int ProductId { get; set; }
    }
}
