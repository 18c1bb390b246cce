namespace Evsalix.RaynetKonektor.Models.Fronta;

/// <summary>
/// Init-only flags; a default instance has both false, which ZaznamFronty uses when none is passed.
/// </summary>
public sealed record ParametryFronty
{
    /// <summary>
    /// Zda se má frontu vytvářet pouze pro nesynchronizované.
    /// </summary>
    public bool PouzeNesparovane { get; init; }

    /// <summary>
    /// Použije se pouze pro zpráci ve frontě. Zajistí že se ve frontě nebudou volat operace Insert k Raynetu. Naopak se všechny nalezené záznamy pokusí Updatovat.
    /// </summary>
    public bool UpdatePouzeRaynetAtr { get; init; }
}
