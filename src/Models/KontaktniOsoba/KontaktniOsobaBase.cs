/*
 * Holds a contact person's details, with the Raynet company and attachment ids stored as
 * comma-separated text and parsed into lists on each read, and turns a stored contact into the
 * payload sent to Raynet. ToRaynetDTO checks first name, last name and owner together, so the one
 * exception it throws lists every missing value. Custom columns are mapped through the mapping
 * service only once those checks pass.
 */
using Evsalix.RaynetKonektor.Services;
using System.Text;

namespace Evsalix.RaynetKonektor.Models.KontaktniOsoba
{
    public class KontaktniOsobaBase : ZaznamBase
    {
        public string Jmeno { get; set; }
        public string Prijmeni { get; set; }
        public string SpojeniEmail { get; set; }
        public string SpojeniMobil { get; set; }
        public string RaynetCompanyIds_s { get; set; }
        public List<int> RaynetCompanyIds_l
        {
            get
            {
                // Null is read as empty, blank entries are dropped and whitespace is trimmed, so "
                // 5, ,12" gives [5, 12]. Each get builds a new list, and a non-numeric entry makes
                // int.Parse throw on every read.
                return (RaynetCompanyIds_s ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => int.Parse(x)).ToList();
            }
        }
        public int? RaynetOwnerId { get; set; }
        public int? RaynetPersonId { get; set; }
        public int? RaynetPrimaryRelationshipCompanyId { get; set; }
        public string RaynetAttachmentIds_s { get; set; }

        public List<int> RaynetAttachmentIds_l
        {
            get
            {
                return (RaynetAttachmentIds_s ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => int.Parse(x)).ToList();
            }
        }
    }

    public class KontaktniOsobaDB : KontaktniOsobaBase
    {
        public bool JeDelete { get; set; } = false;

        public KontaktniOsobaUpsertDoRaynetu ToRaynetDTO(MapovaniUzivAtributuService mapovaniService)
        {
            StringBuilder sb = new StringBuilder();
            KontaktniOsobaUpsertDoRaynetu dto = new KontaktniOsobaUpsertDoRaynetu();

            if (Jmeno == null)
                sb.AppendLine("Atribut Jméno není vyplněn.");
            else
                dto.FirstName = Jmeno;

            if (Prijmeni == null)
                sb.AppendLine("Atribut Příjmení není vyplněn.");
            else
                dto.LastName = Prijmeni;

            // Email and phone are copied without checks and may stay null.
            dto.ContactInfo.Email = SpojeniEmail;
            dto.ContactInfo.Tel1 = SpojeniMobil;

            if (RaynetOwnerId == null)
                sb.AppendLine("Atribut Owner není vyplněn.");
            else
                dto.Owner = RaynetOwnerId.Value;

            // Links the Raynet record back to this row, so Id 42 gives "HeIn:42".
            dto.ExtId = $"HeIn:{Id}";

            // The throw comes only after all three checks, so the message holds one line for each
            // missing attribute.
            if (sb.Length > 0)
                throw new InvalidDataException(sb.ToString());

            // ToDictionary throws if the mapping yields the same key twice.
            dto.CustomFields = UzivSloupce.Select(x => mapovaniService.NajdiRayEkvivalent(x.Key, x.Value)).ToDictionary();
            return dto;
        }
    }
}
