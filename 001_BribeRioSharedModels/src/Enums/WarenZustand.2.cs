namespace BribeRio.SharedModels.Enums;

public enum WarenZustand
{
    /// <summary>
    /// Values are implicit: UngeoeffnetVerkaufbar = 0 to RueckgabeAnLieferanten = 6. Add new
    /// members only at the end.
    /// </summary>
    UngeoeffnetVerkaufbar,
    GeoeffnetVerkaufbar,
    PruefungErforderlich,
    Beschaedigt,
    Reparaturbeduerftig,
    Ausschuss,
    /// <summary>
    /// Ware wird wieder an den Lieferanten (oder Frachtführer/Zoll) zurückgesendet
    /// (<c>PO035_8-5-1</c>: <c>9) retoure</c>). Solche Posten erscheinen nicht in der
    /// Inventurliste; sie liegen weder in <c>T072</c> noch <c>T081</c>, werden aber
    /// im <em>Ruecksend-Bestand</em> bilanziert (siehe
    /// <c>ARTIKEL025_1-4 Abgang(…; >> BestandExtern; …; "9")</c>).
    /// </summary>
    RueckgabeAnLieferanten,
}
