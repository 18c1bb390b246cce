/*
 * Pairs a currency code with its optional Raynet currency id.
 */
namespace Evsalix.RaynetKonektor.Models.Mena
{
    public class MenaBase
    {
        public string KodMeny { get; set; }
        public int? RaynetCurrencyId { get; set; }
    }
}
