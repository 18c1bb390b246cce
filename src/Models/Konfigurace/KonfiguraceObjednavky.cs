namespace Evsalix.RaynetKonektor.Models.Konfigurace;

/// <summary>
/// Holds order sync settings that share the timer and sync type fields of the other sections. The
/// Import_ values cover activity category, activity subject id, tag and document transfer. The
/// Export_ values cover sync scope, owner handling, tag and the Raynet ids for business case type,
/// phase and category, sales order status and category, and win probability.
/// </summary>
public class KonfiguraceObjednavky
{
    public DateTime? CasovacPlatnyOd { get; set; }
    
    public decimal CasovacKazdychHod { get; set; }
    
    public TypSynchronizace TypSynchronizace { get; set; }
    
    //Import
    public string? Import_KategorieAktivit { get; set; }

    public int? Objednavky_Import_IdPredmetuAktivity { get; set; }

    public string? Import_Stitek { get; set; }

    public bool Import_PrenasetDokumenty { get; set; }
    
    public Objednavky_SynchronizovanyPrehled SynchronizovanyPrehled { get; set; }
    
    
    //Export
    public Objednavky_Export_RozsahSynchronizace Export_RozsahSynchronizace { get; set; }

    public Objednavky_Export_NastaveniVlastnika Export_NastaveniVlastnika { get; set; }
    
    public string? Export_Stitek { get; set; }

    /// <summary>
    /// Podle hlavní myšlenky je: starý název v RayNetu ObchCase -> BusinessCase
    /// </summary>
    public int? Export_BusinessCaseTypeId { get; set; }

    /// <summary>
    /// The Raynet ids from here on are nullable, so any of them may be left unset.
    /// </summary>
    public int? Export_SalesOrderStatusId { get; set; }

    public int? Export_SalesOrderCategoryId { get; set; }

    public int? Export_BusinessCasePhaseId { get; set; }

    public int? Export_BusinessCaseCategoryId { get; set; }

    public int? Export_PravdepodVyhryOP { get; set; }
}
