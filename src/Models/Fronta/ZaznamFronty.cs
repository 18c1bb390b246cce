using Evsalix.RaynetKonektor.Staticke;

namespace Evsalix.RaynetKonektor.Models.Fronta;

public class ZaznamFronty
{
    /// <summary>
    /// Entita u které řešíme synchronizaci
    /// </summary>
    public Entita Entita {get;}
    
    /// <summary>
    /// Směr, ve kterém se má synchronizace provést
    /// </summary>
    public SmerSynchronizace SmerSynchronizace { get; }

    /// <summary>
    /// Priorita záznamu určená podle entity a směru synchronizace
    /// </summary>
    public int Priorita { get; }
    
    /// <summary>
    /// JeServis and Oznaceni stay settable after construction, unlike entity, direction and
    /// priority.
    /// </summary>
    public bool JeServis { get; set; }

    /// <summary>
    /// Sada parametrů ovlivňujících chování smyček zpracování fronty.
    /// </summary>
    public ParametryFronty Parametry { get; }
    
    public string Oznaceni { get; set; } = string.Empty;
    
    /// <summary>
    /// Konstruktor s vázaností na všechny vlastnosti objektu
    /// </summary>
    /// <param name="entita"></param>
    /// <param name="smerSynchronizace"></param>
    /// <param name="oznaceni"></param>
    /// <param name="jeServis"></param>
    /// <param name="parametry"></param>
    public ZaznamFronty(Entita entita, SmerSynchronizace smerSynchronizace, string oznaceni, bool jeServis, ParametryFronty? parametry = null)
    {
        Entita = entita;
        SmerSynchronizace = smerSynchronizace;
        // Priority is computed once here; it cannot drift because entity and direction are
        // get-only.
        Priorita = PomFunk.PrioritaEntity(entita, smerSynchronizace);
        Oznaceni = oznaceni;
        JeServis = jeServis;
        // A null argument becomes a default record with all flags false, so Parametry is never
        // null.
        Parametry = parametry ?? new ParametryFronty();
    }
}
