/*
 * Runs a hosted background loop that, at each quarter hour, works out which configured entities
 * are due for Helios-to-Raynet synchronisation and hands them to the queue service, which does the
 * actual work. At start it first prunes old log archive folders and then moves the previous WinSW
 * .old logs into a new timestamped archive folder, and only then checks whether the timer is
 * enabled. Each pass reloads the schedule from the database through a fresh service scope and
 * rounds the current time to the nearest quarter. An entity is queued when the minutes since its
 * start time divide evenly by its interval. Entities flagged for the next opportunity are queued
 * under a separate label, and their flag is then cleared in the database.
 */
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Konfigurace;
using Evsalix.RaynetKonektor.Models.Settings;
using Evsalix.RaynetKonektor.Services.Sql;
using Evsalix.RaynetKonektor.Staticke;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IO;
using static Evsalix.RaynetKonektor.Staticke.PomFunk;

namespace Evsalix.RaynetKonektor.Services.Background
{
    public class CasovacService : BackgroundService
    {
        private readonly ILogger<CasovacService> _logger;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly SpravceFrontyService _spravceFronty;
        /// <summary>
        /// Read once in the constructor, because IOptions keeps a single value, so changes to
        /// Casovac, SpustitPrvniCasovacHned or DobaUchovaniLoguDny take effect only after a
        /// restart.
        /// </summary>
        private readonly GlobalSettings _globalSettings;

        public CasovacService(ILogger<CasovacService> logger, SpravceFrontyService spravceFronty, IOptions<GlobalSettings> options, IServiceScopeFactory scopeFactory)
        {
            _logger = logger;
            _spravceFronty = spravceFronty;
            _globalSettings = options.Value;
            _scopeFactory = scopeFactory;
        }

        protected override async Task ExecuteAsync(CancellationToken ct = default)
        {
            // Cancelling the token during this or any later delay throws TaskCanceledException out
            // of ExecuteAsync, so the loop can also end that way and not only through its while
            // condition.
            await Task.Delay(TimeSpan.FromSeconds(2), ct);

            // Log housekeeping runs on every start, even when the timer is disabled below.
            ZkusSmazHistoriiLogu();
            OdlijSouboryLogu();

            if (_globalSettings.Casovac == false)
            {
                _logger.LogWarning("Časovač není povolen");
                return;
            }

            var prvniPruchod = false;
            // With SpustitPrvniCasovacHned the first pass skips both waits and, further down, the
            // interval check, so every eligible entity is queued right at start.
            if (_globalSettings.SpustitPrvniCasovacHned)
                prvniPruchod = true;

            while (!ct.IsCancellationRequested)
            {
                // Together with the wait below, a pass starts at the first quarter hour that falls
                // at least one minute after the previous pass ended; e.g. a pass ending at
                // 10:14:59.9 waits until 10:15:59.9 and then until 10:30.
                if (!prvniPruchod)
                    await Task.Delay(TimeSpan.FromMinutes(1), ct);

                var now = DateTime.Now;
                var nextRunTime = GetDalsiSpusteniVeCtvrtHodine(now);
                var delay = nextRunTime - now;

                // The delay is always positive, because the computed quarter lies strictly after
                // now.
                if (!prvniPruchod)
                    await Task.Delay(delay, ct);

                var oznaceni = OznaceniCasovace();
                _logger.LogInformation("Časovač {Oznaceni} - Spuštění", oznaceni);

                // Rounds to the nearest quarter so that a few seconds or minutes of drift around
                // the boundary still give an exact multiple in the interval check; e.g. 10:14:58
                // becomes 10:15:00.
                var tedBezSec = UpravaMinutProModulo();        //čistě pro zpracování modulo, kvůli konfiguraci "Každých X hod."

                List<SynchronizovanaEntita> lEntity;

                // The list is also empty when loading the configuration failed, because the loader
                // logs the error and swallows it.
                lEntity = await NactiKonfiguraciCasovace(oznaceni, ct);

                if (lEntity.Count == 0)
                    _logger.LogInformation("Časovač {Oznaceni} - Žádná entita ke zpracování", oznaceni);
                // Only entities synchronised Helios-to-Raynet or both ways are scheduled, plus any
                // flagged for the next opportunity whatever their type, in ascending order of
                // their Helios-to-Raynet priority.
                foreach (SynchronizovanaEntita item in lEntity.Where(x => new[] { TypSynchronizace.Helios_Raynet, TypSynchronizace.Obousmerna }.Contains(x.TypSynchronizace) || x.SynchPriNejblizsiPrilezitosti).OrderBy(x => PomFunk.PrioritaEntity(x.Entita, SmerSynchronizace.Helios_Raynet)))
                {
                    //Shod SynchPriNejblizsiPrilezitosti
                    if (item.SynchPriNejblizsiPrilezitosti)
                    {
                        // A label without c_ stays unchanged.
                        var oznProNejbl = oznaceni.Replace("c_", "np_");      //specialní značka aby nekoliduvani se symultanim casovanim -> unikátní řada běhu

                        _logger.LogDebug("Časovač {Oznaceni} - Přidávám do fronty (nejbližší příležitost) Entitu: {Entita}", oznProNejbl, item.Entita);
                        // The entity is queued before the flag is cleared, so if clearing fails
                        // the flag is not cleared by this pass and a later pass can queue the
                        // entity again.
                        _spravceFronty.PridejDoFronty(item.Entita, SmerSynchronizace.Helios_Raynet, oznProNejbl);

                        try
                        {
                            await ShodSynchPriNejblizsiPrilezitosti(oznProNejbl, item.Entita, ct);
                            // Both outcomes skip the interval check for this entity; the catch
                            // also takes a cancellation, and the remaining entities are still
                            // processed in this pass.
                            continue;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Časovač {Oznaceni} - nepodařilo se shodit atribut \"ShodSynchPriNejblizsiPrilezitosti\"", oznaceni);
                            continue;
                        }
                    }

                    //Časovač
                    var casovacPlatnyOd = item.CasovacPlatnyOd;
                    if (casovacPlatnyOd == null || casovacPlatnyOd >= DateTime.Now)
                        continue;

                    var rozpadCasuKjStandardizaci = casovacPlatnyOd.Value;
                    // A zero or negative interval disables timed runs for the entity through the
                    // else branch.
                    if (item.CasovacKazdychHod > 0)
                    {
                        rozpadCasuKjStandardizaci = new DateTime(rozpadCasuKjStandardizaci.Year, rozpadCasuKjStandardizaci.Month, rozpadCasuKjStandardizaci.Day, rozpadCasuKjStandardizaci.Hour, rozpadCasuKjStandardizaci.Minute, 0);
                        var rozpadCasuDle = (tedBezSec - rozpadCasuKjStandardizaci).TotalMinutes;
                        // Example: start at 08:00, every 2 hours (120 minutes); at a rounded 12:00
                        // the difference is 240, remainder 0, so the entity is queued; at 12:15 it
                        // is 255, remainder 15, so it is skipped. A start minute off the quarter
                        // grid, such as 08:10, leaves a nonzero remainder at every pass.
                        var modulo = rozpadCasuDle % ((double)item.CasovacKazdychHod * 60);

                        // On the first pass the remainder is ignored.
                        if (modulo != 0 && !prvniPruchod)
                            continue;
                    }
                    else
                        continue;

                    _logger.LogDebug("Časovač {Oznaceni} - Přidávám do fronty Entitu: {Entita}", oznaceni, item.Entita);
                    _spravceFronty.PridejDoFronty(item.Entita, SmerSynchronizace.Helios_Raynet, oznaceni);
                }

                prvniPruchod = false;
            }
        }

        /// <summary>
        /// Resolves the SQL service from a fresh scope, which finally disposes whether loading
        /// succeeds or not. The list is assigned only after the whole initializer completes, so a
        /// failure while reading or mapping returns the empty list and is logged, not thrown.
        /// </summary>
        private async Task<List<SynchronizovanaEntita>> NactiKonfiguraciCasovace(string oznaceni, CancellationToken ct)
        {
            List<SynchronizovanaEntita> lEntity = new();

            AsyncServiceScope scope = _scopeFactory.CreateAsyncScope();
            try
            {
                //načtení konfigurace časovačů
                _logger.LogDebug("Časovač {Oznaceni} - Načítání konfigurace časovače", oznaceni);
                SqlCasovacService sqlCasovac = scope.ServiceProvider.GetRequiredService<SqlCasovacService>();
                KonfiguracePluginu konfPlu = await sqlCasovac.NactiKonfiguraciPluginu(ct);

                // The orders entry becomes Objednavka_ExpPrikazy when the overview setting is
                // ExpedicniPrikazy and Objednavka_DosleObj otherwise; only the price list entry
                // takes its next-opportunity flag from configuration.
                lEntity = new()
                {
                    //................     Uživatel      ................
                    //
                    //Uživatel - ořezání času
                    new SynchronizovanaEntita()
                    {
                        // The users entry is fixed in code: from today's midnight, every 0.25 h
                        // (15 minutes), Helios to Raynet, so it is due at each quarter hour.
                        Entita = Models.Entita.Uzivatele,
                        CasovacPlatnyOd = DateTime.Today,
                        CasovacKazdychHod = 0.25M,
                        TypSynchronizace = TypSynchronizace.Helios_Raynet,
                        SynchPriNejblizsiPrilezitosti = false,
                    },
                    //................     Organizace      ................
                    //
                    //Organizace - Založení organizace -----> vytvoření organizace v Raynetu.
                    new SynchronizovanaEntita()
                    {
                        Entita = Models.Entita.Organizace,
                        CasovacPlatnyOd = konfPlu.Organizace.CasovacPlatnyOd,
                        CasovacKazdychHod = konfPlu.Organizace.CasovacKazdychHod,
                        TypSynchronizace = konfPlu.Organizace.TypSynchronizace,
                        SynchPriNejblizsiPrilezitosti = false,
                    },
                    //Organizace - Založení kontaktní osoby -----> vytvoření kontaktní osoby v Raynetu.
                    new SynchronizovanaEntita()
                    {
                        Entita = Models.Entita.KontaktniOsoba,
                        CasovacPlatnyOd = konfPlu.KontaktniOsoby.CasovacPlatnyOd,
                        CasovacKazdychHod = konfPlu.KontaktniOsoby.CasovacKazdychHod,
                        TypSynchronizace = konfPlu.KontaktniOsoby.TypSynchronizace,
                        SynchPriNejblizsiPrilezitosti = false,
                    },
                    //................     Kmenová karta      ................
                    //
                    new SynchronizovanaEntita()
                    {
                        Entita = Models.Entita.KmenovaKarta,
                        CasovacPlatnyOd = konfPlu.KmenoveKarty.CasovacPlatnyOd,
                        CasovacKazdychHod = konfPlu.KmenoveKarty.CasovacKazdychHod,
                        TypSynchronizace = konfPlu.KmenoveKarty.TypSynchronizace,
                        SynchPriNejblizsiPrilezitosti = false,
                    },
                    //................     Objednávky (Exportní nebo Všechny) + Objednávky Položky     ................
                    //
                    new SynchronizovanaEntita()
                    {
                        Entita = konfPlu.Objednavky.SynchronizovanyPrehled == Objednavky_SynchronizovanyPrehled.ExpedicniPrikazy ? Models.Entita.Objednavka_ExpPrikazy : Models.Entita.Objednavka_DosleObj,
                        CasovacPlatnyOd = konfPlu.Objednavky.CasovacPlatnyOd,
                        CasovacKazdychHod = konfPlu.Objednavky.CasovacKazdychHod,
                        TypSynchronizace = konfPlu.Objednavky.TypSynchronizace,
                        SynchPriNejblizsiPrilezitosti = false,
                    },
                    //................     Ceníky + Ceníky Položky     ................
                    //
                    new SynchronizovanaEntita()
                    {
                        Entita = Models.Entita.Cenik,
                        CasovacPlatnyOd = konfPlu.Ceniky.CasovacPlatnyOd,
                        CasovacKazdychHod = konfPlu.Ceniky.CasovacKazdychHod,
                        TypSynchronizace = konfPlu.Ceniky.TypSynchronizace,
                        SynchPriNejblizsiPrilezitosti = konfPlu.Ceniky.SynchPriNejblizsiPrilezitosti,
                    },
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Časovač {Oznaceni} - Načítání konfigurace časovače.", oznaceni);
            }
            finally
            {
                await scope.DisposeAsync();
            }

            return lEntity;
        }

        /// <summary>
        /// Returns the next quarter hour strictly after now, with seconds zeroed; e.g. 10:07:30
        /// gives 10:15, 10:15:00 gives 10:30, and 23:50 gives 00:00 of the next day through
        /// AddHours.
        /// </summary>
        private static DateTime GetDalsiSpusteniVeCtvrtHodine(DateTime now)
        {
            //nepoužívám modulo na základě vnitřního "ct", protože je program chvíli vypnutý a vnitřní "ct" se tak nepatrně mění -> ... 0:05:55 -> 0:06:02 -> 0:06:06...

            int m = now.Minute;

            int nextQuarter = m < 15 ? 15 : m < 30 ? 30 : m < 45 ? 45 : 60;

            if (nextQuarter == 60)
                return new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).AddHours(1);

            return new DateTime(now.Year, now.Month, now.Day, now.Hour, nextQuarter, 0);
        }

        /// <summary>
        /// Minutes 0–7 round to :00, 8–22 to :15, 23–37 to :30, 38–52 to :45 and 53–59 to :00 of
        /// the next hour; e.g. 10:53 becomes 11:00, and 23:55 becomes midnight of the next day.
        /// </summary>
        private static DateTime UpravaMinutProModulo()
        {
            var ted = DateTime.Now;

            int minutAZmena;
            var m = ted.Minute;
            if (m <= 7)
                minutAZmena = 0;
            else if (m <= 22)
                minutAZmena = 15;
            else if (m <= 37)
                minutAZmena = 30;
            else if (m <= 52)
                minutAZmena = 45;
            else
                minutAZmena = 0; // převáděno na další hodinu

            var rozpadCasuAZmenaKjStandardizaci = new DateTime(ted.Year, ted.Month, ted.Day, ted.Hour, minutAZmena, 0);
            rozpadCasuAZmenaKjStandardizaci = ted.Minute > 52 ? rozpadCasuAZmenaKjStandardizaci.AddHours(1) : rozpadCasuAZmenaKjStandardizaci;

            return rozpadCasuAZmenaKjStandardizaci;
        }

        /// <summary>
        /// Shodí bitík "SynchPriNejblizsiPrilezitosti"
        /// </summary>
        private async Task ShodSynchPriNejblizsiPrilezitosti(string oznaceni, Models.Entita entita, CancellationToken ct)
        {
            // Exceptions are not caught here; the scope is disposed in finally and the caller logs
            // the failure.
            AsyncServiceScope scope = _scopeFactory.CreateAsyncScope();
            try
            {
                _logger.LogDebug("Časovač {Oznaceni} - Shození bitíku SynchPriNejblizsiPrilezitosti - {Entita}", oznaceni, entita);
                SqlCasovacService sqlCasovac = scope.ServiceProvider.GetRequiredService<SqlCasovacService>();
                await sqlCasovac.ShodSynchPriNejblizsiPrilezitosti(entita, ct);
            }
            finally
            {
                await scope.DisposeAsync();
            }
        }

        /// <summary>
        /// Uses a WinSW folder inside the parent of the application directory and does nothing when
        /// that folder is absent. Otherwise it creates a new folder under HistorieLogu, named with
        /// the start time down to ten-millionths of a second, even when neither .old file exists,
        /// and moves each .old file into it.
        /// </summary>
        private void OdlijSouboryLogu()
        {
            var nadrazenaCestaKAlogSlozce = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            var cestaAlogSlozkyWinSw = Path.Combine(nadrazenaCestaKAlogSlozce, "WinSW");

            if (!Path.Exists(cestaAlogSlozkyWinSw))
                return;

            //odložíme starý log

            var slozkaStarych = $"Start služby {DateTime.Now.ToString("yyyyMMdd HHmmssfffffff")}";
            var historieLogu = Path.Combine(cestaAlogSlozkyWinSw, "HistorieLogu");
            var slozkaKArchivaciAktStarychLogu = Path.Combine(historieLogu, slozkaStarych);
            Directory.CreateDirectory(slozkaKArchivaciAktStarychLogu);      //vytvořit, když nexitsuje

            string[] aLogySoubory = new string[] { "WinSW-x64.err.log.old", "WinSW-x64.out.log.old" };

            foreach (var item in aLogySoubory)
            {
                string staraCestaUlozeni = Path.Combine(cestaAlogSlozkyWinSw, item);
                string novaCestaUlozeni = Path.Combine(slozkaKArchivaciAktStarychLogu, item);

                _logger.LogDebug("Odlivam soubor: {Zdroj} ------- {Cil}", staraCestaUlozeni, novaCestaUlozeni);
                ZkusPresunoutSouborLogu(staraCestaUlozeni, novaCestaUlozeni);
            }
        }

        /// <summary>
        /// A missing source is skipped; a failed move, e.g. a locked file or an existing target, is
        /// logged as a warning so start-up continues.
        /// </summary>
        private void ZkusPresunoutSouborLogu(string staraCestaSouboruLogu, string novaCestaSouboruLogu)
        {
            if (File.Exists(staraCestaSouboruLogu) == false)
                return;

            try
            {
                File.Move(staraCestaSouboruLogu, novaCestaSouboruLogu);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Nepodařilo se přesunout {Zdroj} do {Cil}", staraCestaSouboruLogu, novaCestaSouboruLogu);
            }
        }


        /// <summary>
        /// Deletes archive folders by creation time, not by name, when they were created before
        /// midnight DobaUchovaniLoguDny days ago. E.g. 7 on the 20th deletes folders created before
        /// 00:00 on the 13th, and 0 deletes those created before today. A negative value turns
        /// pruning off, and delete errors are silently ignored.
        /// </summary>
        private void ZkusSmazHistoriiLogu()
        {
            if (_globalSettings.DobaUchovaniLoguDny < 0)
                return;
            //Smaže staré slozky s logy


            var nadrazenaCestaKAlogSlozce = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            var cestaAlogSlozkyWinSw = Path.Combine(nadrazenaCestaKAlogSlozce, "WinSW");

            var historieLogu = Path.Combine(cestaAlogSlozkyWinSw, "HistorieLogu");

            var smazatStarsiNez = DateTime.Today.AddDays(-_globalSettings.DobaUchovaniLoguDny);
            if (Path.Exists(cestaAlogSlozkyWinSw) && Path.Exists(historieLogu))
            {
                foreach (string sDir in Directory.GetDirectories(historieLogu, "*", SearchOption.TopDirectoryOnly))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(sDir);
                    if (dirInfo.CreationTime < smazatStarsiNez)
                    {
                        try
                        {
                            Directory.Delete(sDir, true);
                            _logger.LogDebug("Smazán log: {Nazev}", dirInfo.Name);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Interní třída
        /// </summary>
        public class SynchronizovanaEntita
        {
            public Models.Entita Entita;
            /// <summary>
            /// Null or a future time keeps the entity from being queued by the timer.
            /// </summary>
            public DateTime? CasovacPlatnyOd;
            /// <summary>
            /// Interval in hours, converted to minutes for the check; fractions are allowed, e.g.
            /// 0.25 is 15 minutes.
            /// </summary>
            public decimal CasovacKazdychHod;
            public TypSynchronizace TypSynchronizace;
            /// <summary>
            /// When true, the entity is queued on the next pass whatever its type or interval, and
            /// the flag is then cleared in the database.
            /// </summary>
            public bool SynchPriNejblizsiPrilezitosti;
        }
    }
}
