namespace Evsalix.RaynetKonektor.Models
{
    /// <summary>
    /// Informace o probíhající operaci
    /// </summary>
    public class InfoPrubehBehu
    {
        /// <summary>
        /// ID v DB tabulce "GTabRaynetKonektor_SynchronizaceBehy". Atribut je definován až po uložení v DB.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Stav operace
        /// </summary>
        public SynchronizaceBehy_Stav Stav => _stav;
        /// <summary>
        /// Směr sychronizace
        /// </summary>
        public SmerSynchronizace Smer { get; init; }
        /// <summary>
        /// Počet úspěšně synchronizovaných záznamů
        /// </summary>
        public int PocUspesne { get; set; } = 0;
        /// <summary>
        /// Počet neúspěšně synchronizovaných záznamů
        /// </summary>
        public int PocNeuspesne { get; set; } = 0;
        /// <summary>
        /// Synchronizovaná entita
        /// </summary>
        public Entita Entita { get; init; }
        /// <summary>
        /// Messages are joined with "; ", for example ["a","b"] gives "a; b". No messages, or a
        /// single empty one, gives null.
        /// </summary>
        public string? Zprava => string.Join("; ", Zpravy) switch
        {
            "" => null,
            var zprava => zprava
        };
        /// <summary>
        /// Popis operace, který se bude logovat např. "Přidání HeIn kontaktu do DB {0}/{1}".
        /// </summary>
        public string Oznaceni { get; init; } = string.Empty;
        /// <summary>
        /// Celkový počet zpracovaných záznamů (úspěšných i neúspěšných).
        /// </summary>
        public int PocetZpracovanych => PocUspesne + PocNeuspesne;
        public List<string> Zpravy { get; } = new List<string>();

        /// <summary>
        /// A run is Probiha from creation until NastavStav is called.
        /// </summary>
        private SynchronizaceBehy_Stav _stav = SynchronizaceBehy_Stav.Probiha;

        public InfoPrubehBehu(string oznaceni, Entita entita, SmerSynchronizace smer)
        {
            Oznaceni = oznaceni;
            Entita = entita;
            Smer = smer;
        }

        /// <summary>
        /// Nastaví stav operace
        /// </summary>
        /// <param name="stav">Stav, který se nastaví; pokud není zadán, vyhodnotí se podle počtu neúspěšných operací.</param>
        public void NastavStav(SynchronizaceBehy_Stav? stav = null)
        {
            if (stav == null)
            {
                // Derived from the counters at call time, for example 10 successes and 1 failure
                // give Neuspesna. Items finished later do not change the state, so call this after
                // the last item.
                _stav = PocNeuspesne == 0 ? SynchronizaceBehy_Stav.Uspesna : SynchronizaceBehy_Stav.Neuspesna;
            }
            else
            {
                // An explicit state overrides the counters, even if failures were recorded.
                _stav = (SynchronizaceBehy_Stav)stav;
            }
        }
    }

    /// <summary>
    /// Informace o konkrétním záznamu operace
    /// </summary>
    public class InfoPrubehPolozkaBehu
    {
        private string? _logZmeny = null;

        /// <summary>
        /// Referenuje parentní objekt, který agreguje informace z dílčích operací 
        /// </summary>
        public InfoPrubehBehu Beh { get; }
        /// <summary>
        /// ID sloupce v DB, do které konektor zapisuje, které se týká operace
        /// </summary>
        public int? IdZaznamu { get; set; }
        /// <summary>
        /// Status operace
        /// </summary>
        public SynchronizaceBehyPolozky_Typ Typ { get; set; }
        /// <summary>
        /// Stav operace  
        /// </summary>
        public SynchronizaceBehyPolozky_Stav Stav { get; private set; }
        /// <summary>
        /// Jaké změny byly provedeny (pouze při typu upsert při konverzi z Raynet API)
        /// </summary>
        public string? LogZmeny
        {
            // Storing "" reads back as null, so an empty log and no log look the same to callers.
            get => _logZmeny == string.Empty ? null : _logZmeny; set => _logZmeny = value;
        }
        /// <summary>
        /// Chybová zpráva (ex.Message) v případě neúspěšné operace
        /// </summary>
        public string? Zprava => Zpravy.Count > 0 ? string.Join("; ", Zpravy) : null;
        /// <summary>
        /// Unlike the run-level Zprava, a single empty message here yields "" rather than null.
        /// </summary>
        public List<string> Zpravy { get; } = new List<string>();

        /// <summary>
        /// The run must not be null, because Uspech and Chyba update its counters.
        /// </summary>
        public InfoPrubehPolozkaBehu(InfoPrubehBehu beh, int? idZaznamu, SynchronizaceBehyPolozky_Typ typ)
        {
            Beh = beh;
            IdZaznamu = idZaznamu;
            Typ = typ;
        }

        /// <summary>
        /// Nastavuje stav operace na úspěch a inkrementuje čítač úspěšných operací v parentním objektu
        /// </summary>
        public void Uspech()
        {
            // Each item must be finished exactly once. Calling this twice, or also calling Chyba,
            // counts the item twice in the run totals.
            Stav = SynchronizaceBehyPolozky_Stav.Uspesna;
            Beh.PocUspesne++;
        }
        /// <summary>
        /// Nastavuje stav operace na neúspěch a inkrementuje čítač neúspěšných operací v parentním objektu
        /// </summary>
        public void Chyba(Exception ex)
        {
            Stav = SynchronizaceBehyPolozky_Stav.Neuspesna;
            // Only the message is kept, without the stack trace or inner exceptions.
            Zpravy.Add(ex.Message);
            Beh.PocNeuspesne++;
        }
    }
}
