namespace Evsalix.RaynetKonektor.Models.Uzivatele
{
    /// <summary>
    /// Slouží pro načtení atributů z tabulky Uzivatele v DB pro potřebu modelu <see cref="UzivatelAplikaceModel"/>
    /// </summary>
    public class UzivatelDB
    {
        public int Id { get; set; }
        /// <summary>
        /// Both Raynet attributes may be null, so check them before use.
        /// </summary>
        public string? RaynetUserName { get; set; }
        public int? RaynetUserAccountId { get; set; }
    }
}
