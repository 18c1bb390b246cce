/*
 * Runs one users synchronisation pass from Helios to Raynet. It records a run, checks the licence
 * and loads the users to process from the log. It then downloads the Raynet user accounts once
 * and, for each user, looks up the account by user name and writes the matched id back. Each user
 * gets an item record with a before-and-after JSON snapshot and a success or error, and the run's
 * final state is saved at the end. A single user's failure is recorded and skipped, a general
 * failure marks the run unsuccessful, and only a requested cancellation propagates.
 */
using Evsalix.RaynetKonektor.Models;
using Evsalix.RaynetKonektor.Models.Raynet;
using Evsalix.RaynetKonektor.Models.Uzivatele.Raynet;
using Evsalix.RaynetKonektor.Services;
using Evsalix.RaynetKonektor.Services.HttpVolani;
using Evsalix.RaynetKonektor.Services.Sql;
using Evsalix.RaynetKonektor.Staticke;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace Evsalix.RaynetKonektor.Services.Entity
{
    public class UzivateleService
    {
        private readonly ILogger<UzivateleService> _logger;
        private readonly SqlUzivateleService _sql;
        private readonly HttpVolaniBaseService _httpVolani;
        private readonly EvsalixLicenceService _evsalixLicence;

        private const Models.Entita _entita = Models.Entita.Uzivatele;
        private const string _popis = "Uživatelé";
        private const ApiEntitaRaynet _apiEntitaRaynet = ApiEntitaRaynet.userAccount;

        public UzivateleService(ILogger<UzivateleService> logger, SqlUzivateleService sql, HttpVolaniBaseService httpVolani, EvsalixLicenceService evsalixLicence)
        {
            _logger = logger;
            _sql = sql;
            _httpVolani = httpVolani;
            _evsalixLicence = evsalixLicence;
        }

        //------------------------------------------------ synchronizace uživatele ------------------------------------------------
        public async Task SynchronizujUzivateleAsync(bool jeServis, string oznaceni, CancellationToken ct)
        {
            _logger.LogDebug("{Popis} - Začínám aktualizaci uživatelů", _popis);

            var infoBehu = new InfoPrubehBehu(oznaceni, Models.Entita.Uzivatele, SmerSynchronizace.Helios_Raynet);
            // The run row is inserted before the logging scope and the try block, so its id
            // appears in every later log entry; a failure in this insert is not caught and leaves
            // no run to update.
            infoBehu.Id = await _sql.InsertSynchronizaceBehyAsync(infoBehu, ct);

            using IDisposable? scopeBehu = _logger.BeginScope("Běh {IdSynchronizaceBehy} ({Oznaceni}, servis: {JeServis})", infoBehu.Id, infoBehu.Oznaceni, jeServis);

            try
            {
                // An invalid licence is thrown into the general catch, so the run is stored as
                // unsuccessful with the licence message.
                var rLicence = _evsalixLicence.StavLicence();
                if (!rLicence.JePlatna)
                    throw new InvalidOperationException("Neplatná licence: " + rLicence.Zprava);

                //získá uzivatele ke zpracování
                List<Models.Uzivatele.UzivatelDB> lUzivatele = await _sql.NactiZLoguAsync(infoBehu.Id, jeServis, new(), ct);

                _logger.LogInformation("{Popis} - Začínám aktualizaci uživatelů - Počet ke zpracování: {Pocet}", _popis, lUzivatele.Count);

                if (lUzivatele.Count > 0)
                {
                    // Raynet accounts are downloaded only when at least one user needs processing,
                    // and that one list serves every user.
                    List<UzivateleRay> lUzivateleRay = await _httpVolani.ApiStahniAsync<UzivateleRay>(_popis, _apiEntitaRaynet, new(), ct);

                    foreach (var uzivatel in lUzivatele)
                    {
                        _logger.LogDebug("{Popis} - Zpracovávám záznam {InfoKolik}", _popis, $"{infoBehu.PocetZpracovanych + 1}/{lUzivatele.Count}");

                        var infoPolozky = new InfoPrubehPolozkaBehu(infoBehu, uzivatel.Id, SynchronizaceBehyPolozky_Typ.U);

                        try
                        {
                            //update uživatele
                            Models.Uzivatele.UzivatelDB uRaynetZapis = new()
                            {
                                Id = uzivatel.Id,
                                RaynetUserAccountId = uzivatel.RaynetUserAccountId,
                                RaynetUserName = uzivatel.RaynetUserName,
                            };

                            // An empty user name clears the link. Otherwise the first Raynet
                            // account with the same user name supplies its person id; no match
                            // gives the default value, and 0 is also stored as null, so a user
                            // without a matching account ends up unlinked.
                            if (string.IsNullOrEmpty(uzivatel.RaynetUserName))
                                uRaynetZapis.RaynetUserAccountId = null;
                            else
                            {
                                uRaynetZapis.RaynetUserAccountId = lUzivateleRay
                                    .Where(x => x.Username == uzivatel.RaynetUserName)
                                    .Select(x => x.Person.Id)
                                    .FirstOrDefault();
                                if (uRaynetZapis.RaynetUserAccountId == 0)
                                    uRaynetZapis.RaynetUserAccountId = null;
                            }

                            _logger.LogDebug("Update ID: {Id}", uzivatel.Id);
                            // puvodni holds the row as loaded and sZmenou the values written, so
                            // the item record shows what changed.
                            infoPolozky.LogZmeny = JsonSerializer.Serialize(new
                            {
                                puvodni = uzivatel,
                                sZmenou = uRaynetZapis
                            });
                            await _sql.UpdateAsync(uzivatel.Id, uRaynetZapis.RaynetUserAccountId, ct);

                            infoPolozky.Uspech();
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            throw;
                        }
                        catch (Exception exInter)
                        {
                            infoPolozky.Chyba(exInter);
                            _logger.LogError(exInter, "{Popis} - Chyba zpracování", _popis);
                        }

                        // Written after both success and failure.
                        await _sql.InsertSynchronizaceBehyPolozkyAsync(infoPolozky, ct);
                    }
                }

                infoBehu.NastavStav();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exGen)
            {
                // A rethrown cancellation skips the final update below, so in that case the run
                // row keeps the state it was inserted with.
                infoBehu.NastavStav(SynchronizaceBehy_Stav.Neuspesna);
                infoBehu.Zpravy.Add(exGen.Message);
                _logger.LogError(exGen, "{Popis} - Chyba zpracování vše", _popis);
            }

            await _sql.UpdateSynchronizaceBehyAsync(infoBehu, ct);

            _logger.LogInformation("{Popis} – běh dokončen: {Stav}, úspěšně {Uspesne}, neúspěšně {Neuspesne}",
                                    _popis,
                                    infoBehu.Stav,
                                    infoBehu.PocUspesne, infoBehu.PocNeuspesne);
        }
    }
}
