/*
 * Holds a price list read from stored data and reshapes it for export as one price list per
 * currency. A list keeps two item sets, one with the items valid until yesterday and one with the
 * items valid from today. Each item has a main price and up to five optional currency and price
 * pairs. The two RozduplikujPolozkyPodleMen methods flatten each set into one row per product and
 * currency, while ToRaynet builds the header for a single currency. The raw item lists can be read
 * only inside the class, so callers fill them and then call these methods.
 */
namespace Evsalix.RaynetKonektor.Models.Cenik
{
    public class CenikBase : ZaznamBase
    {
        public string Nazev { get; set; } = string.Empty;
        public string CenovaUroven { get; set; } = string.Empty;
        public TypCeniku RaynetDruhCeniku { get; set; }
        public bool? RaynetExportCM { get; set; }
        /// <summary>
        /// The private getters mean outside code can assign these sets but reads them only through
        /// the flattened lists below.
        /// </summary>
        public List<PolozkaCenikuDB> PolozkyDoVcera { private get; set; } = [];
        public List<PolozkaCenikuDB> PolozkyOdDnes { private get; set; } = [];

        /// <summary>
        /// Each RozduplikujPolozkyPodleMen call replaces its list with a new one, so earlier
        /// contents are dropped.
        /// </summary>
        public List<PolozkaCenikuPodleMen> PolozkyPodleMenDoVcera { get; set; } = [];
        public List<PolozkaCenikuPodleMen> PolozkyPodleMenOdDnes { get; set; } = [];
        public int? RaynetPriceListId { get; set; }
        public bool? RaynetDPHCM0 { get; set; }

        /// <summary>
        /// Only the first from-today item sets the validity. If that list is empty or DatumOd is
        /// null, ValidFrom falls back to today, and a missing item or DatumDo leaves ValidTill
        /// null. For example, Nazev "Základní" with mena "EUR" gives the Name "Základní - EUR".
        /// </summary>
        public CenikUpsertDoRaynetu ToRaynet(int currencyId, string mena)
        {
            return new CenikUpsertDoRaynetu
            {
                Name = Nazev + " - " + mena,
                Code = CenovaUroven + " - " + mena,
                Currency = currencyId,
                ValidFrom = DateOnly.FromDateTime(PolozkyOdDnes.FirstOrDefault()?.DatumOd ?? DateTime.Today),
                ValidTill = (PolozkyOdDnes.FirstOrDefault()?.DatumDo == null) ? null : DateOnly.FromDateTime((PolozkyOdDnes.FirstOrDefault()?.DatumDo)!.Value)
            };
        }

        /// <summary>
        /// Adds one row per item in hlavniMena with the CenaKC price first. If currency export is
        /// on, it then adds the rows for slot 1, then all of slot 2, and so on. For example, two
        /// items where only the first has Mena1 and Mena2 yield 2 + 1 + 1 = 4 rows. A null
        /// RaynetProductId or CenaKC, or a set MenaN with a null CenaValN, throws
        /// InvalidOperationException.
        /// </summary>
        public void RozduplikujPolozkyPodleMenOdDnes(string hlavniMena)
        {
            PolozkyPodleMenOdDnes = new();
            PolozkyPodleMenOdDnes.AddRange(PolozkyOdDnes.Select(x => new PolozkaCenikuPodleMen
            {
                RaynetProductId = x.RaynetProductId!.Value,
                Mena = hlavniMena,
                Cena = x.CenaKC!.Value,
                DPH = null
            }));

            // A null flag counts as off, so only the main-currency rows are produced.
            if (RaynetExportCM == true)
            {
                // Only a slot with a non-null currency code is exported, and its VAT is 0 when
                // RaynetDPHCM0 is true, otherwise null. Main-currency rows always carry a null
                // VAT.
                PolozkyPodleMenOdDnes.AddRange(PolozkyOdDnes.Where(x => x.Mena1 != null).Select(x => new PolozkaCenikuPodleMen
                {
                    RaynetProductId = x.RaynetProductId!.Value,
                    Mena = x.Mena1!,
                    Cena = x.CenaVal1!.Value,
                    DPH = RaynetDPHCM0 == true ? 0 : null
                }));
                PolozkyPodleMenOdDnes.AddRange(PolozkyOdDnes.Where(x => x.Mena2 != null).Select(x => new PolozkaCenikuPodleMen
                {
                    RaynetProductId = x.RaynetProductId!.Value,
                    Mena = x.Mena2!,
                    Cena = x.CenaVal2!.Value,
                    DPH = RaynetDPHCM0 == true ? 0 : null
                }));
                PolozkyPodleMenOdDnes.AddRange(PolozkyOdDnes.Where(x => x.Mena3 != null).Select(x => new PolozkaCenikuPodleMen
                {
                    RaynetProductId = x.RaynetProductId!.Value,
                    Mena = x.Mena3!,
                    Cena = x.CenaVal3!.Value,
                    DPH = RaynetDPHCM0 == true ? 0 : null
                }));
                PolozkyPodleMenOdDnes.AddRange(PolozkyOdDnes.Where(x => x.Mena4 != null).Select(x => new PolozkaCenikuPodleMen
                {
                    RaynetProductId = x.RaynetProductId!.Value,
                    Mena = x.Mena4!,
                    Cena = x.CenaVal4!.Value,
                    DPH = RaynetDPHCM0 == true ? 0 : null
                }));
                PolozkyPodleMenOdDnes.AddRange(PolozkyOdDnes.Where(x => x.Mena5 != null).Select(x => new PolozkaCenikuPodleMen
                {
                    RaynetProductId = x.RaynetProductId!.Value,
                    Mena = x.Mena5!,
                    Cena = x.CenaVal5!.Value,
                    DPH = RaynetDPHCM0 == true ? 0 : null
                }));
            }
        }

        /// <summary>
        /// Mirrors RozduplikujPolozkyPodleMenOdDnes, reading the until-yesterday items instead. It
        /// has the same row order and the same exceptions on missing values.
        /// </summary>
        public void RozduplikujPolozkyPodleMenDoVcera(string hlavniMena)
        {
            PolozkyPodleMenDoVcera = new();
            PolozkyPodleMenDoVcera.AddRange(PolozkyDoVcera.Select(x => new PolozkaCenikuPodleMen
            {
                RaynetProductId = x.RaynetProductId!.Value,
                Mena = hlavniMena,
                Cena = x.CenaKC!.Value,
                DPH = null
            }));

            if (RaynetExportCM == true)
            {
                PolozkyPodleMenDoVcera.AddRange(PolozkyDoVcera.Where(x => x.Mena1 != null).Select(x => new PolozkaCenikuPodleMen
                {
                    RaynetProductId = x.RaynetProductId!.Value,
                    Mena = x.Mena1!,
                    Cena = x.CenaVal1!.Value,
                    DPH = RaynetDPHCM0 == true ? 0 : null
                }));
                PolozkyPodleMenDoVcera.AddRange(PolozkyDoVcera.Where(x => x.Mena2 != null).Select(x => new PolozkaCenikuPodleMen
                {
                    RaynetProductId = x.RaynetProductId!.Value,
                    Mena = x.Mena2!,
                    Cena = x.CenaVal2!.Value,
                    DPH = RaynetDPHCM0 == true ? 0 : null
                }));
                PolozkyPodleMenDoVcera.AddRange(PolozkyDoVcera.Where(x => x.Mena3 != null).Select(x => new PolozkaCenikuPodleMen
                {
                    RaynetProductId = x.RaynetProductId!.Value,
                    Mena = x.Mena3!,
                    Cena = x.CenaVal3!.Value,
                    DPH = RaynetDPHCM0 == true ? 0 : null
                }));
                PolozkyPodleMenDoVcera.AddRange(PolozkyDoVcera.Where(x => x.Mena4 != null).Select(x => new PolozkaCenikuPodleMen
                {
                    RaynetProductId = x.RaynetProductId!.Value,
                    Mena = x.Mena4!,
                    Cena = x.CenaVal4!.Value,
                    DPH = RaynetDPHCM0 == true ? 0 : null
                }));
                PolozkyPodleMenDoVcera.AddRange(PolozkyDoVcera.Where(x => x.Mena5 != null).Select(x => new PolozkaCenikuPodleMen
                {
                    RaynetProductId = x.RaynetProductId!.Value,
                    Mena = x.Mena5!,
                    Cena = x.CenaVal5!.Value,
                    DPH = RaynetDPHCM0 == true ? 0 : null
                }));
            }
        }
    }

    /// <summary>
    /// One stored price-list row, where slot N counts only when MenaN is not null, and CenaValN
    /// must then hold its price.
    /// </summary>
    public class PolozkaCenikuDB
    {
        public int? ID { get; set; }
        public int? RaynetProductId { get; set; }
        public DateTime? DatumOd { get; set; }
        public DateTime? DatumDo { get; set; }
        public decimal? CenaKC { get; set; }
        public string? Mena1 { get; set; }
        public decimal? CenaVal1 { get; set; }
        public string? Mena2 { get; set; }
        public decimal? CenaVal2 { get; set; }
        public string? Mena3 { get; set; }
        public decimal? CenaVal3 { get; set; }
        public string? Mena4 { get; set; }
        public decimal? CenaVal4 { get; set; }
        public string? Mena5 { get; set; }
        public decimal? CenaVal5 { get; set; }
    }

    /// <summary>
    /// One flattened row, with a single product, currency and price.
    /// </summary>
    public class PolozkaCenikuPodleMen
    {
        public int RaynetProductId { get; set; }
        public decimal Cena { get; set; }
        /// <summary>
        /// Null leaves VAT unset, and 0 is written only for extra-currency rows when RaynetDPHCM0
        /// is true.
        /// </summary>
        public int? DPH { get; set; }
        public string Mena { get; set; } = string.Empty;
    }
}
