/*
 * Sales order payload sent to Raynet and filled by ObjednavkaBase.ToRaynet. It points to an
 * existing business case by id and carries the item lines and mapped custom fields. Items and
 * CustomFields have no default.
 */
using Evsalix.RaynetKonektor.Models.Raynet;

namespace Evsalix.RaynetKonektor.Models.Objednavka.Raynet
{
    public class RaynetObjednavkaPut : RaynetZaznamBase
    {
        public string Name { get; set; }
        public int Company { get; set; }
        public int BusinessCase { get; set; }
        public bool Sync { get; set; }
        public int Owner { get; set; }
        public decimal TotalAmount { get; set; }
        public DateOnly ValidFrom { get; set; }
        public List<RaynetPolozkaObjednavkyPut> Items { get; set; }
        public Dictionary<string, object> CustomFields { get; set; }
        public int? SalesOrderStatus { get; set; }
        public int? Category { get; set; }
    }
}
