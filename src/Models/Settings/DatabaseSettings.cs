/*
 * Holds the database connection string; the Required attribute makes validation fail when it is
 * empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Evsalix.RaynetKonektor.Models.Settings
{
    public class DatabaseSettings
    {
        [Required(ErrorMessage = "ConnectionString je povinný.")]
        public string ConnectionString { get; set; } = string.Empty;
    }
}
