/*
 * Hosts a web API that wires validated settings, typed HTTP clients, SQL and entity services,
 * queue managers and two background workers, then serves controllers behind a custom middleware.
 * PomFunk holds shared helpers: it maps an entity and direction to a fixed number, builds
 * timestamp-based identifiers and external-id strings, converts HTML to plain text and compares
 * keys in constant time. EvsalixLicenceService is registered as a singleton, so its last
 * verification date and result persist for the life of the process. Its entry point is
 * StavLicence, which calls ZjistiPlatnostLicence; that method drives two native libraries in a
 * fixed order: update the licence file, load it, then read one flag from it.
 */
using Dapper;
using HtmlAgilityPack;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Evsalix.RaynetKonektor
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // UTF-8 console output lets non-ASCII characters, such as those in the Czech log
            // messages, be written as UTF-8 rather than in the console's default code page.
            Console.OutputEncoding = Encoding.UTF8;

            var builder = WebApplication.CreateBuilder(args);

            builder.Services.AddControllers();
            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen(c =>
            {
                // Swagger reads the XML documentation file named after the assembly from the
                // application's base directory, so controller summaries show in the UI only if the
                // build places that file there.
                var xmlFile = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
                var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
                c.IncludeXmlComments(xmlPath);
            });

            // Each settings section is bound and checked against its data annotation attributes;
            // ValidateOnStart makes startup fail on an invalid section instead of failing at first
            // use.
            builder.Services.AddOptions<Models.Settings.DatabaseSettings>()
                .Bind(builder.Configuration.GetSection("Database"))
                .ValidateDataAnnotations()
                .ValidateOnStart();

            builder.Services.AddOptions<Models.Settings.GlobalSettings>()
                .Bind(builder.Configuration.GetSection("Global"))
                .ValidateDataAnnotations()
                .ValidateOnStart();

            builder.Services.AddOptions<Models.Settings.WebApiSettings>()
                .Bind(builder.Configuration.GetSection("WebApi"))
                .ValidateDataAnnotations()
                .ValidateOnStart();

            // AddHttpClient registers each service as a typed client that receives an HttpClient
            // from the factory on construction.
            builder.Services.AddHttpClient<Services.HttpVolani.HttpVolaniBaseService>();
            builder.Services.AddHttpClient<Services.HttpVolaniKmenovaKartaService>();
            builder.Services.AddHttpClient<Services.HttpVolaniCenikService>();
            builder.Services.AddHttpClient<Services.HttpVolaniDokumentService>();
            builder.Services.AddHttpClient<Services.HttpVolaniObjednavkaService>();

            // Scoped registrations give one instance per DI scope, for example one per HTTP
            // request.
            builder.Services.AddScoped<Services.Sql.SqlCasovacService>();
            builder.Services.AddScoped<Services.Sql.SqlHttpVolaniBaseService>();
            builder.Services.AddScoped<Services.Sql.SqlMapovaniUzivAtributuService>();
            builder.Services.AddScoped<Services.Sql.SqlOrganizaceService>();
            builder.Services.AddScoped<Services.Sql.SqlUzivateleService>();
            builder.Services.AddScoped<Services.Sql.SqlWebhookService>();
            builder.Services.AddScoped<Services.Sql.SqlKontaktniOsobaService>();
            builder.Services.AddScoped<Services.Sql.SqlKmenovaKartaService>();
            builder.Services.AddScoped<Services.Sql.SqlObjednavkaService>();
            builder.Services.AddScoped<Services.Sql.SqlCenikService>();
            builder.Services.AddScoped<Services.Sql.SqlMenaService>();
            builder.Services.AddScoped<Services.Sql.SqlDokumentService>();
            builder.Services.AddScoped<Services.Sql.SqlBaseService>();
            builder.Services.AddScoped<Cron.HangfireService>();

            builder.Services.AddScoped<Services.WebhookService>();
            builder.Services.AddScoped<Services.Entity.OrganizaceService>();
            builder.Services.AddScoped<Services.Entity.UzivateleService>();
            builder.Services.AddScoped<Services.MapovaniUzivAtributuService>();
            builder.Services.AddScoped<Services.Entity.KontaktniOsobaService>();
            builder.Services.AddScoped<Services.Entity.KmenovaKartaService>();
            builder.Services.AddScoped<Services.Entity.ObjednavkaService>();
            builder.Services.AddScoped<Services.Entity.CenikService>();
            builder.Services.AddScoped<Services.Entity.MenaService>();
            builder.Services.AddScoped<Services.Entity.DokumentService>();

            // Singletons live for the whole process; the licence service relies on this to keep
            // its last successful verification date between calls, and the two queue managers are
            // shared by every consumer.
            builder.Services.AddSingleton<Services.SpravceFrontyService>();
            builder.Services.AddSingleton<Services.SpravceWebhookFrontyService>();
            builder.Services.AddSingleton<Services.EvsalixLicenceService>();

            // Hosted services start with the host and run alongside request handling until
            // shutdown.
            builder.Services.AddHostedService<Services.Background.CasovacService>();
            builder.Services.AddHostedService<Services.Background.ZpracovavacWebhookuService>();

            var app = builder.Build();

            // HTTPS redirection is added only when an HTTPS address is configured; with HTTP-only
            // bindings there would be no HTTPS port to redirect to.
            if (NaslouchaNaHttps(builder.Configuration))
            {
                app.UseHttpsRedirection();
            }

            // Placed before Swagger, authorization and controllers, so every request, including
            // requests for the Swagger UI, passes through this middleware first.
            app.UseMiddleware<Middleware.ServisniApiBranaMiddleware>();

            // Swagger and its UI are exposed in the Development environment or when
            // WebApi:Service:Povolen is true in configuration.
            var webApiSettings = app.Services.GetRequiredService<IOptions<Models.Settings.WebApiSettings>>().Value;
            if (app.Environment.IsDevelopment() || webApiSettings.Service.Povolen)
            {
                app.UseSwagger();
                app.UseSwaggerUI();
            }

            app.UseAuthorization();

            app.MapControllers();

            app.Run();
        }

        /// <summary>
        /// Zjisti, zda aplikace nasloucha na HTTPS - primo v seznamu adres ASPNETCORE_URLS / urls,
        /// nebo v konfigurovanych endpointech v sekci Kestrel.
        /// </summary>
        /// <param name="configuration">Konfigurace aplikace.</param>
        /// <returns>True, pokud aplikace nasloucha na HTTPS.</returns>
        private static bool NaslouchaNaHttps(IConfiguration configuration)
        {
            var urls = configuration["urls"];
            if (!string.IsNullOrWhiteSpace(urls))
            {
                var adresy = urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (adresy.Any(u => u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            // Each child of Kestrel:Endpoints is one named endpoint; an endpoint without a Url key
            // is treated as an empty string and counts as non-HTTPS, and a missing section yields
            // false.
            var koncoveBody = configuration.GetSection("Kestrel:Endpoints").GetChildren();
            return koncoveBody.Any(e => (e["Url"] ?? string.Empty).StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Evsalix.RaynetKonektor.Staticke
{
    public class PomFunk
    {
        /// <summary>
        /// Each listed entity and direction pair returns a fixed number. Uzivatele returns 1 in
        /// either direction, and both order variants share 9. Any pair not listed throws, for
        /// example KmenovaKarta with the direction other than the one shown.
        /// </summary>
        public static int PrioritaEntity(Models.Entita entita, Models.SmerSynchronizace smerSynchronizace)
        {
            return (entita, smerSynchronizace) switch
            {
                (Models.Entita.Organizace, Models.SmerSynchronizace.Helios_Raynet) => 3,
                (Models.Entita.Organizace, Models.SmerSynchronizace.Raynet_Helios) => 4,
                (Models.Entita.KontaktniOsoba, Models.SmerSynchronizace.Helios_Raynet) => 5,
                (Models.Entita.KontaktniOsoba, Models.SmerSynchronizace.Raynet_Helios) => 6,
                (Models.Entita.KmenovaKarta, Models.SmerSynchronizace.Helios_Raynet) => 7,
                (Models.Entita.Objednavka_DosleObj, Models.SmerSynchronizace.Helios_Raynet) => 9,
                (Models.Entita.Objednavka_ExpPrikazy, Models.SmerSynchronizace.Helios_Raynet) => 9,
                (Models.Entita.Cenik, Models.SmerSynchronizace.Helios_Raynet) => 11,
                (Models.Entita.Cenik, Models.SmerSynchronizace.Raynet_Helios) => 12,
                (Models.Entita.Uzivatele, _) => 1,
                _ => throw new Exception("Neznámá entita"),
            };
        }

        /// <summary>
        /// The prefix is followed by local time down to the seventh fractional-second digit, so the
        /// part after "c_" is always 21 digits and sorts chronologically as a string among
        /// identifiers with the same prefix.
        /// </summary>
        public static string OznaceniCasovace()
        {
            return "c_" + DateTime.Now.ToString("yyyyMMddHHmmssfffffff");
        }

        /// <summary>
        /// Same format as OznaceniCasovace; only the prefix differs, so identifiers from different
        /// sources can be told apart.
        /// </summary>
        public static string OznaceniWebhook()
        {
            return "w_" + DateTime.Now.ToString("yyyyMMddHHmmssfffffff");
        }

        public static string OznaceniServis()
        {
            return "s_" + DateTime.Now.ToString("yyyyMMddHHmmssfffffff");
        }

        public static string OznaceniNejblizsiPrilezitost()
        {
            return "np_" + DateTime.Now.ToString("yyyyMMddHHmmssfffffff");
        }

        /// <summary>
        /// Example: id 42 gives "HeIn:42".
        /// </summary>
        public static string VyrobExtId(int id)
        {
            return $"HeIn:{id}";
        }

        /// <summary>
        /// Prevede obsah prvku TextHtml z RayNetu na cistý text.
        /// RayNet uklada formatovany text jako HTML - prevod zachova zalomeni odstavcu, radku a seznamy.
        /// </summary>
        /// <param name="html">Obsah prvku TextHtml.</param>
        /// <returns>Text bez HTML znacek, pripadne prazdny retezec, pokud vstup neobsahuje text.</returns>
        public static string HtmlToText(string? html)
        {
            // Null, empty or whitespace-only input returns an empty string without parsing.
            if (string.IsNullOrWhiteSpace(html))
            {
                return string.Empty;
            }

            var dokument = new HtmlDocument();
            dokument.LoadHtml(html);

            var sb = new StringBuilder();

            // Adds a line break unless the buffer is empty or already ends in '\n'. Checking '\n'
            // also covers AppendLine's "\r\n", so nested blocks that end together produce one
            // break, not several.
            void EnsureNewLine()
            {
                if (sb.Length > 0 && sb[^1] != '\n')
                {
                    sb.AppendLine();
                }
            }

            // Recursive walk that sets the output layout. Text nodes are appended, br starts a new
            // line, p and div end with a line break, and lists get prefixes. Any other node,
            // including unknown tags and the document root, only recurses into its children, so
            // its markup is dropped but its text is kept.
            void ProcessNode(HtmlNode node)
            {
                switch (node.Name.ToLowerInvariant())
                {
                    case "#text":
                        // Whitespace in the source, newlines included, collapses to single spaces,
                        // because line breaks come only from tags.
                        var text = Regex.Replace(node.InnerText, @"\s+", " ");
                        if (text.Length > 0)
                        {
                            // A leading space is dropped at the start of output, at the start of a
                            // line or after a space. For example, "a <b> b</b>" yields "a b"
                            // rather than "a  b".
                            if (sb.Length == 0 || sb[^1] == ' ' || sb[^1] == '\n')
                            {
                                text = text.TrimStart();
                            }
                            sb.Append(text);
                        }
                        return;
                    case "br":
                        sb.AppendLine();
                        return;
                    case "p":
                    case "div":
                        // Children are written first and the break follows, so "<p>x</p><p>y</p>"
                        // yields "x" and "y" on separate lines.
                        foreach (var child in node.ChildNodes)
                        {
                            ProcessNode(child);
                        }
                        EnsureNewLine();
                        return;
                    case "ul":
                        EnsureNewLine();
                        // Only direct li children are visited, so whitespace text between items
                        // does not leak into the output. A nested list starts on its own line with
                        // no indentation.
                        foreach (var li in node.Elements("li"))
                        {
                            sb.Append("- ");
                            foreach (var child in li.ChildNodes)
                            {
                                ProcessNode(child);
                            }
                            EnsureNewLine();
                        }
                        return;
                    case "ol":
                        EnsureNewLine();
                        // Numbering starts at 1 for each ol, so "<ol><li>a</li><li>b</li></ol>"
                        // gives "1. a" and "2. b".
                        var cislo = 1;
                        foreach (var li in node.Elements("li"))
                        {
                            sb.Append($"{cislo}. ");
                            foreach (var child in li.ChildNodes)
                            {
                                ProcessNode(child);
                            }
                            EnsureNewLine();
                            cislo++;
                        }
                        return;
                    default:
                        foreach (var child in node.ChildNodes)
                        {
                            ProcessNode(child);
                        }
                        return;
                }
            }

            ProcessNode(dokument.DocumentNode);

            // Entities are decoded only after the walk, so encoded markup such as &lt;p&gt; ends
            // up as literal text and is not treated as a tag.
            var dekodovano = WebUtility.HtmlDecode(sb.ToString());

            // Line endings are normalized to '\n' and trailing whitespace is trimmed from every
            // line before blank lines are counted.
            var radky = dekodovano
                .Replace("\r\n", "\n")
                .Split('\n')
                .Select(r => r.TrimEnd())
                .ToList();

            var vysledneRadky = new List<string>();
            // Counts consecutive blank lines and keeps at most two per run, so five empty lines
            // between paragraphs become two.
            var pocetPrazdnych = 0;
            foreach (var radek in radky)
            {
                if (string.IsNullOrWhiteSpace(radek))
                {
                    pocetPrazdnych++;
                    if (pocetPrazdnych <= 2)
                    {
                        vysledneRadky.Add(string.Empty);
                    }
                    continue;
                }

                pocetPrazdnych = 0;
                // Leading whitespace on text lines is removed as well, so indentation from the
                // source is not kept.
                vysledneRadky.Add(radek.TrimStart());
            }

            // Lines are rejoined with the platform newline, and the final Trim removes blank lines
            // at the start and end.
            return string.Join(Environment.NewLine, vysledneRadky).Trim();
        }

        /// <summary>
        /// Porovnání dvou API klíčů pomocí konstantního času.
        /// Běžné == ukončuje porovnání na první nesouhlasící znak - útočník na to může
        /// měřit rozdíl v odezvě a znak po znaku zjišťovat platný klíč.
        /// FixedTimeEquals má čas závislý pouze na délce, ne na obsahu.
        /// </summary>
        /// <param name="a">Obdržený klíč z requestu.</param>
        /// <param name="b">Klíč, proti kterému se ověřuje.</param>
        /// <returns>True, pokud jsou oba klíče shodné.</returns>
        public static bool StejneKlice(string? a, string? b)
        {
            // Returns false when either key is null, so two null keys do not count as a match.
            if (a is null || b is null)
            {
                return false;
            }

            // Compares UTF-8 bytes, so the match is exact and case-sensitive, and keys whose byte
            // lengths differ return false.
            var bajty1 = Encoding.UTF8.GetBytes(a);
            var bajty2 = Encoding.UTF8.GetBytes(b);

            return CryptographicOperations.FixedTimeEquals(bajty1, bajty2);
        }
    }
}

namespace Evsalix.RaynetKonektor.Services
{
    /// <summary>
    /// Služba pro ověření evsalix licence. Licenční soubor *.gac se aktualizuje ze serveru
    /// nativní knihovnou LicenceUpdate.dll a čte se nativní knihovnou GacFileReader.dll.
    /// </summary>
    public class EvsalixLicenceService
    {
        private readonly ILogger<EvsalixLicenceService> _logger;
        private readonly Models.Settings.GlobalSettings _globalSettings;

        /// <summary>
        /// NazevAplikace is passed to the update call as the application key. NazevPluginu names
        /// the .gac file and is also the program name given to the reader.
        /// </summary>
        private const string NazevAplikace = "RaynetKonektor";
        private const string NazevPluginu = "PlugCyvelin190RaynetKonektor";

        // --- externi metody
        [DllImport("LicenceUpdate.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern Models.EvsalixLicence.TResultLicUpd AktualizaceLicence(string aLicSoubor, string aAppKey, string aAppKey2, string aLicKey, string aVerze, string? aOrganizace = null, string? aICO = null, string? aSoubor2IfSaveErr = null);

        /// <summary>
        /// Both reader entry points are bound by method name, take UTF-16 strings and return a
        /// one-byte boolean; if the DLL cannot be found, the first call throws
        /// DllNotFoundException. ReadBoolean takes no file name, so it reads from what NactiLicenci
        /// loaded.
        /// </summary>
        [DllImport("GacFileReader.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool NactiLicenci(string FileName, string ProgramName);

        [DllImport("GacFileReader.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool ReadBoolean(string Key, [MarshalAs(UnmanagedType.U1)] bool Default);
        // --- externi metody

        /// <summary>
        /// Pocet dnu od posledniho uspesneho overeni, po ktere je licence povazovana za platnou,
        /// i kdyz ji nelze proti serveru overit.
        /// </summary>
        private int _maxDniBezLicence = 5;

        /// <summary>
        /// Posledni uspesne overeni licence (lokalni kalendarni den overeni).
        /// </summary>
        private DateOnly? _posledniUspesneOvereni = null;

        /// <summary>
        /// Platnost a stav licence.
        /// </summary>
        private Models.EvsalixLicence.PlatnostLicence _platnostLicence = new Models.EvsalixLicence.PlatnostLicence();

        /// <summary>
        /// The settings value is captured once; IOptions does not reload, so a changed LicencniKlic
        /// takes effect only after a restart.
        /// </summary>
        public EvsalixLicenceService(ILogger<EvsalixLicenceService> logger, IOptions<Models.Settings.GlobalSettings> options)
        {
            _logger = logger;
            _globalSettings = options.Value;
        }

        /// <summary>
        /// Overi platnost licence vzdy proti licencnimu serveru a nacte licencni soubor.
        /// </summary>
        private Models.EvsalixLicence.PlatnostLicence ZjistiPlatnostLicence()
        {
            _logger.LogDebug("Ověřování evsalix licence");

            // Starts as invalid with an empty message, so a result value the switch does not
            // handle leaves the licence invalid with no message.
            var platnostLicence = new Models.EvsalixLicence.PlatnostLicence { JePlatna = false, Zprava = string.Empty };

            #region Ověření licence
            // The licence file sits in the application base directory and is named after the
            // plugin; the same path goes to both the update and the load.
            var nazevSouboruLic = Path.Combine(AppContext.BaseDirectory, $"{NazevPluginu}.gac");
            var keyNazvuCinnosti = "Full";

            // Arguments are passed by position: file path, application name, an empty second key,
            // the licence key from settings and an empty version. The optional trailing arguments
            // stay null.
            var result = AktualizaceLicence(nazevSouboruLic, NazevAplikace, "", _globalSettings.LicencniKlic, "");

            // Three results count as valid: rluOK, rluNew and rluNew_Soubor2. Each of the other
            // listed results sets a message and logs a warning.
            switch (result)
            {
                case Models.EvsalixLicence.TResultLicUpd.rluOK:
                    platnostLicence.JePlatna = true;
                    break;
                case Models.EvsalixLicence.TResultLicUpd.rluNew:
                    platnostLicence.JePlatna = true;
                    break;
                case Models.EvsalixLicence.TResultLicUpd.rluNetErr:
                    platnostLicence.Zprava = $"Nepodařilo se ověřit licenci - Chyba sítě.";
                    _logger.LogWarning($"TResultLicUpd.rluNetErr - Nepodařilo se ověřit licenci - Chyba sítě");
                    break;
                case Models.EvsalixLicence.TResultLicUpd.rluLicNotExists:
                    platnostLicence.Zprava = $"Licence neexistuje.";
                    _logger.LogWarning($"TResultLicUpd.rluLicNotExists - Licence neexistuje");
                    break;
                case Models.EvsalixLicence.TResultLicUpd.rluCannotWriteFile:
                    platnostLicence.Zprava = $"Nepodařilo se vytvořit licenční soubor.";
                    _logger.LogWarning($"TResultLicUpd.rluCannotWriteFile - Nepodařilo se vytvořit licenční soubor");
                    break;
                case Models.EvsalixLicence.TResultLicUpd.rluErrorOtisk:
                    platnostLicence.Zprava = $"Chyba - ErrorOtisk.";
                    _logger.LogWarning($"TResultLicUpd.rluErrorOtisk - Chyba - ErrorOtisk");
                    break;
                case Models.EvsalixLicence.TResultLicUpd.rluError:
                    platnostLicence.Zprava = $"Nastala nespecifikovaná chyba.";
                    _logger.LogWarning($"TResultLicUpd.rluError - Nastala nespecifikovaná chyba");
                    break;
                case Models.EvsalixLicence.TResultLicUpd.rluNew_Soubor2:
                    platnostLicence.JePlatna = true;
                    break;
            }

            // If the update failed, the file is not read and the update's message is returned.
            if (!platnostLicence.JePlatna)
            {
                return platnostLicence;
            }

            var uspechLicence = NactiLicenci(nazevSouboruLic, NazevPluginu);
            if (!uspechLicence)
            {
                platnostLicence.JePlatna = false;
                platnostLicence.Zprava = $"Nepodařilo se načíst licenční soubor";
                _logger.LogWarning($"Nepodařilo se načíst licenční soubor");
                return platnostLicence;
            }

            // The flag is read with a default of false, so a licence without the "Full" key counts
            // as invalid.
            var platnaLicence = ReadBoolean(keyNazvuCinnosti, false);
            if (!platnaLicence)
            {
                platnostLicence.JePlatna = false;
                platnostLicence.Zprava = $"Licence ověřena - není platná";
                _logger.LogWarning($"Licence ověřena - není platná");
                return platnostLicence;
            }

            platnostLicence.JePlatna = true;

            // Stores today's local date, which StavLicence uses for its same-day cache and its
            // tolerance window.
            _posledniUspesneOvereni = DateOnly.FromDateTime(DateTime.Today);

            _logger.LogDebug("Evsalix licence je platná");
            return platnostLicence;
            #endregion
        }

        /// <summary>
        /// Stav licence. Po uspesnem overeni se v tentyz den vraci ulozeny stav; pokud overeni selze,
        /// licence se povazuje za platnou jeste _maxDniBezLicence dnu od posledniho uspesneho overeni.
        /// </summary>
        public Models.EvsalixLicence.PlatnostLicence StavLicence()
        {
            // Once a verification has succeeded today, every further call today returns the stored
            // result without calling the native libraries. The comparison uses the local date, so
            // this cache ends at local midnight.
            if (_posledniUspesneOvereni != null && _posledniUspesneOvereni == DateOnly.FromDateTime(DateTime.Today))
            {
                return _platnostLicence;
            }

            // Otherwise the licence is checked again, and the new result replaces the stored one.
            _platnostLicence = ZjistiPlatnostLicence();
            if (_platnostLicence.JePlatna)
            {
                _posledniUspesneOvereni = DateOnly.FromDateTime(DateTime.Today);
                return _platnostLicence;
            }

            // The date is kept only in memory, so this branch covers every failure since process
            // start that was never preceded by a success; the failure is returned with its
            // message.
            if (_posledniUspesneOvereni is null)
            {
                return _platnostLicence;            // licence nebyla nikdy uspesne overena
            }

            // Worked example: the last success was on day N. A failure on day N+5 gives a
            // difference of 5, which is not over 5, so the licence still counts as valid. On day
            // N+6 the difference is 6 and the failure is returned.
            var diferenceDni = DateOnly.FromDateTime(DateTime.Today).DayNumber - _posledniUspesneOvereni.Value.DayNumber;
            if (diferenceDni > _maxDniBezLicence)
            {
                return _platnostLicence;            // tolerance vyprsela
            }

            // Within the tolerance, the failed result is overwritten as valid and its message is
            // cleared. The last success date does not move, so the next call, even on the same
            // day, checks the licence again.
            _platnostLicence.JePlatna = true;
            _platnostLicence.Zprava = string.Empty;
            return _platnostLicence;
        }
    }
}
