/*
 * Order line item, tied to its header through IdHlava, that maps to a Raynet line payload: product
 * id, quantity, unit price without tax, tax rate and unit. A null SazbaDPH becomes a null TaxRate.
 */
using Evsalix.RaynetKonektor.Models.Objednavka.Raynet;

namespace Evsalix.RaynetKonektor.Models.Objednavka
{
    public class PolozkaObjednavkyBase
    {
        public int Id { get; set; }
        public int IdHlava { get; set; }
        public decimal Mnozstvi { get; set; }
        public string MJ { get; set; }
        public decimal JCbezDaniVal { get; set; }
        public decimal? SazbaDPH { get; set; }
        public int RaynetProductId { get; set; }

        public RaynetPolozkaObjednavkyPut ToRaynet()
        {
            return new RaynetPolozkaObjednavkyPut()
            {
                Product = RaynetProductId,
                Count = Mnozstvi,
                Price = JCbezDaniVal,
                TaxRate = SazbaDPH,
                Unit = MJ,
            };
        }
    }
}
