/*
 * Turns a stock card, which also carries a deletion flag and attachment ids to delete, into the
 * upsert payload for Raynet. ToRaynetDTO copies the plain fields and collects every missing
 * required value before failing, so one exception lists them all. It maps the custom columns
 * through the given MapovaniUzivAtributuService only after that check passes.
 */
using System.Text;
using Evsalix.RaynetKonektor.Models.KmenovaKarta.Raynet;
using Evsalix.RaynetKonektor.Services;
using Evsalix.RaynetKonektor.Staticke;

namespace Evsalix.RaynetKonektor.Models.KmenovaKarta;

public class KmenovaKartaDB : KmenovaKartaBase
{
    public bool JeDelete { get; set; }
    
    public string? RaynetAttachmentIdsKeSmazani { get; set; }
    
    public KmenovaKartaUpsertDoRaynetu ToRaynetDTO(MapovaniUzivAtributuService mapovaniService)
    {
        StringBuilder chybyVKonverzi = new StringBuilder();
        KmenovaKartaUpsertDoRaynetu kartaRaynet = new KmenovaKartaUpsertDoRaynetu();

        // Code and name are the only required values. A missing one adds a line to the error text
        // instead of stopping at once.
        if (ProductCode == null)
            chybyVKonverzi.AppendLine("Atribut pro ProductCode není vyplněn.");
        else kartaRaynet.Code = ProductCode;
        
        if (Nazev1 == null)
            chybyVKonverzi.AppendLine("Atribut Název není vyplněn.");
        else kartaRaynet.Name = Nazev1;
        
        kartaRaynet.Unit = MJ;
        
        kartaRaynet.Description = Poznamka;
        
        kartaRaynet.TaxRate = SazbaDPHAktVystup;
        
        kartaRaynet.Category = RaynetProductCategoryId;
        
        kartaRaynet.ProductLine = RaynetProductLineId;

        kartaRaynet.ExtId = PomFunk.VyrobExtId(Id);

        kartaRaynet.Cost = CenaNaklad;
        
        kartaRaynet.Price = CenaStandart;

        // The exception comes only after both checks, so a card with neither code nor name gets a
        // message with two lines. Custom fields are mapped only for valid cards.
        if (chybyVKonverzi.Length > 0)
        {
            throw new InvalidDataException($"Kmenovou kartu s HeIn ID {Id} nelze převést do formátu Raynetu:" + Environment.NewLine + chybyVKonverzi);
        }
        
        // Each UzivSloupce entry becomes the key/value pair returned by NajdiRayEkvivalent.
        // ToDictionary throws if two columns map to the same Raynet key.
        kartaRaynet.CustomFields = UzivSloupce
            .Select(x => mapovaniService.NajdiRayEkvivalent(
                sloupecHelios: x.Key, 
                hodnotaHelios: x.Value))
            .ToDictionary(x => x.Key, x => x.Value);
        
        return kartaRaynet;
    }
}
