/*
 * Extends the nested Mena.MenaBase type with an integer Id and a nullable Nazev string.
 */
namespace Evsalix.RaynetKonektor.Models.Cenik
{
    public class MenaDB : Mena.MenaBase
    {
        public int Id { get; set; }
        public string? Nazev { get; set; }
    }
}
