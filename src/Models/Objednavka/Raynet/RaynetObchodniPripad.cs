/*
 * Business case payload sent to Raynet and filled by ObjednavkaBase.ToBusinessCase. Company,
 * owner, currency and amounts are always set, while phase, type and category stay null when the
 * order has none.
 */
using Evsalix.RaynetKonektor.Models.Raynet;

namespace Evsalix.RaynetKonektor.Models.Objednavka.Raynet
{
    public class RaynetObchodniPripadPut
    {
        public int Company { get; set; }
        public int Owner { get; set; }
        public decimal TotalAmount { get; set; }
        public int Probability { get; set; }
        public DateOnly ValidFrom { get; set; }
        public int Currency { get; set; }
        public decimal ExchangeRate { get; set; }
        public int? BusinessCasePhase { get; set; }
        public int? BusinessCaseType { get; set; }
        public int? Category { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
