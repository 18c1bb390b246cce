/*
 * Interface requiring a settable integer Id, a string-keyed map of object values and a list of
 * DokumentBase.
 */
using Evsalix.RaynetKonektor.Models.Dokument;

namespace Evsalix.RaynetKonektor.Models
{
    public interface IZaznamBase
    {
        #region Properties

        int Id { get; set; }
        /// <summary>
        /// Values are typed as object, so each entry must be cast by whoever reads it.
        /// </summary>
        Dictionary<string, object> UzivSloupce { get; set; }
        List<DokumentBase> Dokumenty { get; set; }

        #endregion
    }
}
