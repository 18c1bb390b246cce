/*
 * Sales order line payload; Product is the Raynet product id and TaxRate may be null.
 */
namespace Evsalix.RaynetKonektor.Models.Objednavka.Raynet
{
    public class RaynetPolozkaObjednavkyPut
    {
        public int Product { get; set; }
        public decimal Price { get; set; }
        public string Unit { get; set; }
        public decimal? TaxRate { get; set; }
        public decimal Count { get; set; }
    }
}
