namespace Evsalix.RaynetKonektor.Models.Dokument;

/// <summary>
/// Pokrývá veškeré potřebné vlastnosti pro objekt, do kterého se může serializovat dokument
/// </summary>
public class DokumentBase
{
    public int Id { get; set; }
    
    public string JmenoACesta { get; set; } = string.Empty;

    public bool UlozenoDB { get; set; }

    public string Popis { get; set; } = string.Empty;
    
    /// <summary>
    /// Typed as object, so readers must check the runtime type before using the content.
    /// </summary>
    public object? Dokument { get; set; }
    
    public int? RaynetAttachmentId { get; set; }
}
