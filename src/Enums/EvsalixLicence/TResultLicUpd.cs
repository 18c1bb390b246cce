/*
 * Byte-backed licence update result codes, implicitly numbered 0 to 7 in declaration order, so
 * rluOK is 0.
 */
namespace Evsalix.RaynetKonektor.Models.EvsalixLicence
{
    /// <summary>Výsledek aktualizace licence.</summary>
    public enum TResultLicUpd : byte
    {
        rluOK,
        rluNew,
        rluNetErr,
        rluLicNotExists,
        rluCannotWriteFile,
        rluErrorOtisk,
        rluError,
        rluNew_Soubor2
    }
}
