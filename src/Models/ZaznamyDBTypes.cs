/*
 * Shared base for database records: an id, a map of custom columns and attached documents, plus a
 * helper that builds the SET part of an UPDATE from the custom columns.
 */
using Evsalix.RaynetKonektor.Models.Dokument;

namespace Evsalix.RaynetKonektor.Models
{
    /// <summary>
    /// Předek pro základní informace o záznamu v tabulkach HeIn
    /// </summary>
    public class ZaznamBase : IZaznamBase
    {
        public int Id { get; set; }
        public string UzivSloupceToUpdateDB(bool CarkuPred = true)
            => CarkuPred
                ? $"{(UzivSloupce.Count > 0 ? "," : "")}{string.Join(",", UzivSloupce.Select(x => x.Key + " = @" + x.Key))}"
                : $"{string.Join(",", UzivSloupce.Select(x => x.Key + " = @" + x.Key))}";

        public Dictionary<string, object> UzivSloupce { get; set; } = new Dictionary<string, object>();
        public List<DokumentBase> Dokumenty { get; set; } = new List<DokumentBase>();
    }
}
