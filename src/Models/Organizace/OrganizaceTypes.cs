/*
 * Declares the company attributes that sync with Raynet and converts a database company row into a
 * Raynet upsert object. OrganizaceBase holds the shared nullable fields on top of the id and
 * custom-column map from ZaznamBase. OrganizaceDB.ToRaynetDTO checks each required field and turns
 * the numeric state and role codes into Raynet strings. It gathers every problem into one message
 * and throws once, then maps the custom columns through the supplied mapping service.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Text.Json.Serialization;
using Evsalix.RaynetKonektor.Models.Webhook;
using Evsalix.RaynetKonektor.Services;
using Evsalix.RaynetKonektor.Services.Entity;

namespace Evsalix.RaynetKonektor.Models.Organizace
{
    /// <summary>
    /// Předek obsahující veškerý atributy firmy, které Raynet podporuje.
    /// </summary>
    public class OrganizaceBase : ZaznamBase
    {
        public int? Stav { get; set; }
        public string? Nazev { get; set; }
        public string? ICO { get; set; }
        public string? DIC { get; set; }
        public int? PravniForma { get; set; }
        public int? RaynetOwnerId { get; set; }
        public int? RaynetCompanyId { get; set; }
        public int? RaynetState { get; set; }
        public string? RaynetRating { get; set; }
        public int? RaynetRole { get; set; }
    }

    /// <summary>
    /// Atributy firmy v tabulce HeIn, slouží pro zápis dat z Raynetu do DB
    /// </summary>
    public class OrganizaceDB : OrganizaceBase
    {
        public bool JeDelete { get; set; }
        /// <summary>
        /// Validation does not stop at the first fault: each missing or unmappable field adds a
        /// line to the error buffer. Only a record with no faults gets its custom fields mapped and
        /// is returned.
        /// </summary>
        public OrganizaceUpsertDoRaynetu ToRaynetDTO(MapovaniUzivAtributuService mapovaniService)
        {
            // Collects one line per fault, so a single exception can report every problem in the
            // record.
            var error = new StringBuilder();
            var result = new OrganizaceUpsertDoRaynetu();

            if (Nazev == null)
            {
                error.AppendLine("Atribut Název není vyplněn.");
            }
            else
            {
                result.Name = Nazev;
            }
            // The external id is always set, even when validation fails; for example, Id 42 gives
            // "HeIn:42".
            result.ExtId = $"HeIn:{Id}";
            // A null state falls back to the same value as 0. An unknown code such as 7 gives an
            // empty string, which the next check reports as an error.
            result.State = RaynetState switch
            {
                null => "B_ACTUAL",
                0 => "B_ACTUAL",
                1 => "A_POTENTIAL",
                2 => "C_DEFERRED",
                3 => "D_UNATTRACTIVE",
                _ => ""
            };
            // The empty string is the marker for an unmapped state code from the switch above.
            if (result.State == string.Empty)
            {
                error.AppendLine($"Atribut RaynetState nemá známou konverzi: {RaynetState}.");
            }
            if (RaynetRating == null)
            {
                error.AppendLine("Atribut Rating není vyplněn.");
            }
            else
            {
                result.Rating = RaynetRating;
            }
            result.RegNumber = ICO;
            result.TaxNumber = DIC;
            if (RaynetOwnerId == null)
            {
                error.AppendLine("Atribut Owner není vyplněn.");
            }
            else
            {
                result.Owner = RaynetOwnerId.Value;
            }
            if (PravniForma == null)
            {
                error.AppendLine("Atribut PravniForma není vyplněn.");
            }
            else
            {
                // Any positive legal-form code counts as a person: 0 gives false, 3 gives true.
                result.Person = PravniForma > 0;
            }
            result.Role = RaynetRole switch
            {
                null => "A_SUBSCRIBER",
                0 => "A_SUBSCRIBER",
                1 => "B_PARTNER",
                2 => "C_SUPPLIER",
                3 => "D_RIVAL",
                _ => ""
            };
            if (result.Role == string.Empty)
            {
                error.AppendLine($"Atribut RaynetRole nemá známou konverzi: {RaynetRole}.");
            }
            // Throws before the custom fields are mapped, so the mapping service is never called
            // for a record that fails validation.
            if (error.Length > 0)
            {
                throw new InvalidDataException($"Organizaci s HeIn ID {Id} nelze převést do formátu Raynetu:{Environment.NewLine}{error}");
            }

            // Each custom column key and value is passed to the mapping service, and the results
            // are collected into the dictionary sent to Raynet.
            result.CustomFields = UzivSloupce.Select(x => mapovaniService.NajdiRayEkvivalent(x.Key, x.Value)).ToDictionary();

            return result;
        }
    }
}
