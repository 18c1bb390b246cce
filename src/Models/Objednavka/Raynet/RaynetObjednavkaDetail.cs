/*
 * Shapes a sales order read from Raynet JSON, with nested types for company, currency, owner and
 * items down to price list and product, and turns it into an activity record through ToHelios.
 * ToHelios combines the order's ids, date and name with the category and subject id from the
 * plugin configuration. It converts each custom field value with PrevedJsonElement and maps it
 * with NajdiHeInEkvivalent. Fields the mapping cannot match are dropped and do not cause an error.
 */
using Evsalix.RaynetKonektor.Models.Cenik.Raynet;
using Evsalix.RaynetKonektor.Models.Dokument.Raynet;
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Services;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evsalix.RaynetKonektor.Models.Objednavka.Raynet
{
    public class RaynetObjednavkaDetail : RaynetZaznamBase
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Company, Currency and Owner start as empty objects, so if the key is missing from the
        /// JSON their Id reads 0 rather than failing on null.
        /// </summary>
        [JsonPropertyName("company")]
        public RaynetObjednavkaDetailCompany Company { get; set; } = new RaynetObjednavkaDetailCompany();

        [JsonPropertyName("currency")]
        public RaynetObjednavkaDetailCurrency Currency { get; set; } = new RaynetObjednavkaDetailCurrency();

        /// <summary>
        /// Null when Raynet sends no date, and that null carries through to DatumJednaniOd.
        /// </summary>
        [JsonPropertyName("validFrom")]
        public DateOnly? ValidFrom { get; set; }

        [JsonPropertyName("owner")]
        public RaynetObjednavkaDetailOwner Owner { get; set; } = new RaynetObjednavkaDetailOwner();

        [JsonPropertyName("tags")]
        public List<string>? Tags { get; set; }

        [JsonPropertyName("extIds")]
        public List<string>? ExtIds { get; set; }

        [JsonPropertyName("attachments")]
        public List<RaynetAttachment> Attachments { get; set; } = new List<RaynetAttachment>();

        [JsonPropertyName("items")]
        public List<RaynetObjednavkaDetailItem>? Items { get; set; }
        /// <summary>
        /// No default, so it is null when absent; ToHelios handles that with ?. and ?? [] and
        /// returns an empty dictionary.
        /// </summary>
        [JsonPropertyName("customFields")]
        public Dictionary<string, JsonElement> CustomFields { get; set; }

        /// <summary>
        /// ValidFrom becomes midnight of that day. The description joins code and name, so code
        /// "A12" and name "Test" give "A12 - Test", a null code gives "Test", and a null name gives
        /// "A12 - ". A mapping that returns null means the field has no equivalent and is skipped.
        /// A duplicate key among the mapped fields makes ToDictionary throw.
        /// </summary>
        public AktivitaInsert ToHelios(Models.Konfigurace.KonfiguracePluginu konfiguracePluginu, MapovaniUzivAtributuService mapovaniService)
        {
            return new AktivitaInsert
            {
                DatumJednaniOd = ValidFrom?.ToDateTime(TimeOnly.MinValue),
                RaynetCompanyId = Company.Id,
                RaynetSalesOrderId = Id,
                RaynetUserAccountId = Owner.Id,
                Kategorie = konfiguracePluginu.Objednavky.Import_KategorieAktivit,
                IdPredmetuAktivity = konfiguracePluginu.Objednavky.Objednavky_Import_IdPredmetuAktivity,
                Popis = (Code == null ? "" : Code + " - ") + Name,
                UzivSloupce = CustomFields?
                    .Select(x => mapovaniService.NajdiHeInEkvivalent(x.Key, PrevedJsonElement(x.Value)))
                    .Where(x => x != null)
                    .Select(x => x.Value)
                    .ToDictionary() ?? []
            };
        }

        /// <summary>
        /// Only the id of the linked company is read.
        /// </summary>
        public class RaynetObjednavkaDetailCompany
        {
            [JsonPropertyName("id")]
            public int Id { get; set; }
        }

        /// <summary>
        /// Value holds the currency text next to its Raynet id.
        /// </summary>
        public class RaynetObjednavkaDetailCurrency
        {
            [JsonPropertyName("id")]
            public int Id { get; set; }
            [JsonPropertyName("value")]
            public string Value { get; set; } = string.Empty;
        }

        public class RaynetObjednavkaDetailOwner
        {
            [JsonPropertyName("id")]
            public int Id { get; set; }
        }

        /// <summary>
        /// Price list reference inside a price list item, identified by id and code.
        /// </summary>
        public class RaynetObjednavkaDetailPriceList
        {
            [JsonPropertyName("id")]
            public int Id { get; set; }
            [JsonPropertyName("code")]
            public string Code { get; set; } = string.Empty;
        }

        /// <summary>
        /// Description and Unit have no default and stay null when Raynet omits them, while string
        /// fields with a default read as empty.
        /// </summary>
        public class RaynetObjednavkaDetailItem
        {
            [JsonPropertyName("id")]
            public int Id { get; set; }
            [JsonPropertyName("description")]
            public string Description { get; set; }
            [JsonPropertyName("name")]
            public string Name { get; set; } = string.Empty;
            [JsonPropertyName("priceListItem")]
            public RaynetObjednavkaDetailPriceListItem PriceListItem { get; set; } = new RaynetObjednavkaDetailPriceListItem();
            [JsonPropertyName("price")]
            public decimal Price { get; set; }
            [JsonPropertyName("taxRate")]
            public decimal TaxRate { get; set; }
            [JsonPropertyName("taxRateName")]
            public string TaxRateName { get; set; } = string.Empty;
            [JsonPropertyName("unit")]
            public string Unit { get; set; }
            [JsonPropertyName("discountPercent")]
            public decimal DiscountPercent { get; set; }
            [JsonPropertyName("count")]
            public decimal Count { get; set; }
            [JsonPropertyName("cost")]
            public decimal Cost { get; set; }
        }

        /// <summary>
        /// Links an order line to the price list entry it came from, with that entry's own price,
        /// product and price list.
        /// </summary>
        public class RaynetObjednavkaDetailPriceListItem
        {
            [JsonPropertyName("id")]
            public int Id { get; set; }
            [JsonPropertyName("price")]
            public decimal Price { get; set; }
            [JsonPropertyName("product")]
            public RaynetObjednavkaDetailProduct Product { get; set; } = new RaynetObjednavkaDetailProduct();
            [JsonPropertyName("priceList")]
            public RaynetObjednavkaDetailPriceList PriceList { get; set; } = new RaynetObjednavkaDetailPriceList();
        }

        public class RaynetObjednavkaDetailProduct
        {
            [JsonPropertyName("id")]
            public int Id { get; set; }
            [JsonPropertyName("code")]
            public string? Code { get; set; }
            /// <summary>
            /// Kept as a raw nullable JsonElement, so any JSON shape is accepted and an absent key
            /// gives null.
            /// </summary>
            [JsonPropertyName("category")]
            public JsonElement? Category { get; set; }
        }
    }
}
