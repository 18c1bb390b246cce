/*
 * Hosts the real Program in a WebApplicationFactory with in-memory settings and a log-capturing
 * provider. The database points at a closed local port, so every synchronisation ends in a
 * SqlException. Constructor pairs are merged into the default settings dictionary.
 * ConfigureWebHost then applies them through UseSetting when the host is first built, on first use
 * of Server, Services or CreateClient. ZachytavacLogu stores every formatted message with its
 * exception, and CekejNaAsync polls that store.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Evsalix.RaynetKonektor.Tests;

/// <summary>
/// Aplikace konektoru spuštěná přes WebApplicationFactory. Databáze Helios zde není:
/// připojovací řetězec míří na zavřený port tohoto stroje, synchronizace tedy končí na připojení k DB.
/// </summary>
public class TestovaciAplikace : WebApplicationFactory<Program>
{
    /// <summary>
    /// Shared with the tests so requests can send the same identification and webhook token that
    /// the app is configured with.
    /// </summary>
    public const string Identifikace = "servisni-identifikace";
    public const string WebhookToken = "webhook-token";

    public ZachytavacLogu Logy { get; } = new();
    /// <summary>
    /// Defaults: the timer is off so no background runs mix into the log, the service API is on
    /// with a fixed identification, and Evsalix categories log at Debug.
    /// </summary>
    private readonly Dictionary<string, string?> _nastaveni = new()
    {
        ["Database:ConnectionString"] = "Server=127.0.0.1,1;Database=Helios;User Id=x;Password=x;Connect Timeout=1;TrustServerCertificate=True",
        ["Global:UzivatelKonektoru"] = "RaynetKonektor",
        ["Global:Casovac"] = "false",
        ["WebApi:Service:Povolen"] = "true",
        ["WebApi:Service:Identifikace"] = Identifikace,
        ["WebApi:Webhook:SecretToken"] = WebhookToken,
        ["WebApi:Webhook:DescriptionApiKey"] = "konektor",
        ["Logging:LogLevel:Evsalix"] = "Debug",
    };

    /// <summary>
    /// Later pairs override defaults or add keys such as indexed array entries ("...:0") before the
    /// host is built.
    /// </summary>
    public TestovaciAplikace(params (string Klic, string? Hodnota)[] nastaveni)
    {
        foreach (var (klic, hodnota) in nastaveni)
        {
            _nastaveni[klic] = hodnota;
        }
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (klic, hodnota) in _nastaveni)
        {
            builder.UseSetting(klic, hodnota);
        }
        // The same Logy instance is registered, so the test reads exactly what the app logs. Its
        // empty Dispose leaves the captured messages readable after the host shuts down.
        builder.ConfigureServices(s => s.AddSingleton<ILoggerProvider>(Logy));
    }

    public HttpClient ServisniKlient()
    {
        var klient = CreateClient();
        // The service API checks this identification header.
        klient.DefaultRequestHeaders.Add("h-identifikace", Identifikace);
        return klient;
    }
}

/// <summary>Aplikace s výchozím nastavením sdílená testy třídy (IClassFixture potřebuje konstruktor bez parametrů).</summary>
public class VychoziAplikace : TestovaciAplikace
{
}

/// <summary>
/// Zachytává zprávy logu aplikace, aby test viděl, kam se úloha dostala.
/// </summary>
public class ZachytavacLogu : ILoggerProvider
{
    /// <summary>
    /// A concurrent queue because background workers write while tests enumerate; enumeration sees
    /// a snapshot.
    /// </summary>
    public ConcurrentQueue<(string Kategorie, string Zprava, Exception? Vyjimka)> Zpravy { get; } = new();

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void Dispose()
    {
    }

    /// <summary>Počká, až se objeví zpráva splňující podmínku (nejvýše 20 s).</summary>
    public async Task<(string Kategorie, string Zprava, Exception? Vyjimka)> CekejNaAsync(Func<(string Kategorie, string Zprava, Exception? Vyjimka), bool> podminka)
    {
        // Polls every 50 ms until 20 s pass. Each pass rescans the whole queue from the start, so
        // a message logged before the call still counts and the earliest match is returned.
        var konec = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < konec)
        {
            foreach (var zprava in Zpravy)
            {
                if (podminka(zprava))
                {
                    return zprava;
                }
            }
            await Task.Delay(50);
        }
        // On timeout the whole log is dumped into the message so the failing path can be seen.
        throw new TimeoutException("Zpráva v logu se neobjevila. Log:\n" + string.Join("\n", Zpravy.Select(z => $"{z.Kategorie}: {z.Zprava}")));
    }

    private sealed class Logger(ZachytavacLogu zachytavac, string kategorie) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level is reported as enabled; filtering is left to the host's logging
        /// configuration.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The formatter renders the message text, and the exception is kept apart so tests can
            // check its type and stack trace.
            zachytavac.Zpravy.Enqueue((kategorie, formatter(state, exception), exception));
        }
    }
}
