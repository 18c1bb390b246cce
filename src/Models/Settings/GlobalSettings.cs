/*
 * Global connector options: when to start catching changes, timer switches, log retention in days,
 * the connector user and a limit on how long a run may take.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Evsalix.RaynetKonektor.Models.Settings
{
    public class GlobalSettings
    {
        /// <summary>
        /// Defaults to the local time at the moment the settings object is constructed.
        /// </summary>
        [Required(ErrorMessage = "ChytatZmenyOd je povinný.")]
        public DateTime ChytatZmenyOd { get; set; } = DateTime.Now;
        public string LicencniKlic { get; set; } = string.Empty;
        public bool Casovac { get; set; }
        [Required(ErrorMessage = "UzivatelKonektoru je povinný.")]
        public string UzivatelKonektoru { get; set; } = null!;
        public bool SpustitPrvniCasovacHned { get; set; }
        public int DobaUchovaniLoguDny { get; set; }
        public int IdUzivKonektoru { get; set; }
        public int PocetHoduPovoleneDelkaBehu { get; set; }
    }
}
