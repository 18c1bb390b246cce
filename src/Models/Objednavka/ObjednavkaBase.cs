/*
 * Holds an order header and its items, and builds two Raynet payloads from them. ToBusinessCase
 * fills the business case, and ToRaynet fills the sales order, which needs the id of an existing
 * business case as its argument. Both name the record "Objednávka " plus ParovaciZnak, take owner,
 * total without VAT and date from the header, and throw while the initializer runs if
 * RaynetCompanyId is missing, so no payload is returned.
 */
using Evsalix.RaynetKonektor.Models.Objednavka.Raynet;
using Evsalix.RaynetKonektor.Services;

namespace Evsalix.RaynetKonektor.Models.Objednavka
{
    public class ObjednavkaBase : ZaznamBase
    {
        public string ParovaciZnak { get; set; }
        public DateTime DatumPripadu { get; set; }
        public int? RaynetCompanyId { get; set; }
        public string Mena { get; set; }
        public decimal Kurz { get; set; }
        public decimal SumaValBezDPH { get; set; }

        /// <summary>
        /// Starts empty, so an order with no items produces an empty Items list.
        /// </summary>
        public List<PolozkaObjednavkyBase> Polozky = [];

        public int RaynetOwnerId { get; set; }

        //raynet
        public int? RaynetSalesOrderStatusId { get; set; }
        public int? RaynetBusinessCaseTypeId { get; set; }
        public int? RaynetSalesOrderCategoryId { get; set; }
        public int? RaynetBusinessCasePhaseId { get; set; }
        public int? RaynetBusinessCaseCategoryId { get; set; }
        public int PravdepodVyhryOP { get; set; }

        /// <summary>
        /// Sync is always true, ValidFrom drops the time part of DatumPripadu, and each item is
        /// converted by its own ToRaynet. Custom columns are mapped one by one, and a duplicate key
        /// makes ToDictionary throw. Status and category pass through as null when they are unset.
        /// </summary>
        public RaynetObjednavkaPut ToRaynet(int obchodniPripadId, MapovaniUzivAtributuService mapovaniService)
        {
            return new RaynetObjednavkaPut
            {
                Name = "Objednávka " + ParovaciZnak,
                Company = RaynetCompanyId ?? throw new Exception("Organizace nemá RaynetCompanyId"),
                Owner = RaynetOwnerId,
                TotalAmount = SumaValBezDPH,
                ValidFrom = DateOnly.FromDateTime(DatumPripadu),
                Sync = true,
                BusinessCase = obchodniPripadId,
                Items = Polozky.Select(x => x.ToRaynet()).ToList(),
                CustomFields = UzivSloupce.Select(x => mapovaniService.NajdiRayEkvivalent(x.Key, x.Value)).ToDictionary(),
                SalesOrderStatus = RaynetSalesOrderStatusId,
                Category = RaynetSalesOrderCategoryId
            };
        }

        /// <summary>
        /// The currency id comes from the caller and is not looked up from Mena. Kurz becomes the
        /// exchange rate and PravdepodVyhryOP the probability. Phase, type and category stay null
        /// when the order has none.
        /// </summary>
        public RaynetObchodniPripadPut ToBusinessCase(int currencyId)
        {
            return new RaynetObchodniPripadPut
            {
                Name = "Objednávka " + ParovaciZnak,
                Company = RaynetCompanyId ?? throw new Exception("Organizace nemá RaynetCompanyId"),
                Owner = RaynetOwnerId,
                TotalAmount = SumaValBezDPH,
                ValidFrom = DateOnly.FromDateTime(DatumPripadu),
                Currency = currencyId,
                Probability = PravdepodVyhryOP,
                ExchangeRate = Kurz,
                BusinessCasePhase = RaynetBusinessCasePhaseId,
                BusinessCaseType = RaynetBusinessCaseTypeId,
                Category = RaynetBusinessCaseCategoryId
            };
        }

    }
}
