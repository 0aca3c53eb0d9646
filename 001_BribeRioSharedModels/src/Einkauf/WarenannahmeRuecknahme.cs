namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Was eine Bestellung zurückgibt, wenn eine echte Annahme angelegt wird,
/// damit die Bestellübersicht sofort mitzieht, ohne Neu-Öffnen.
/// </summary>
public static class WarenannahmeRuecknahme
{
    /// <param name="istBuchhaltungFreigegeben">Die Annahme ist durch die
    /// Buchhaltung freigegeben.</param>
    public static BestellungRuecknahme Bestimme(
        EinkaufBestellStatus status,
        DateTime? lieferdatumIst,
        bool istBuchhaltungFreigegeben,
        bool wareGebucht,
        bool weitereAnnahmeVorhanden,
        DateTime eingangstag)
    {
        // Gebuchte Ware bleibt, und eine weitere Annahme nimmt nichts zurück.
        if (wareGebucht || weitereAnnahmeVorhanden)
            return BestellungRuecknahme.Keine;

        // Eine Bestellung im Endzustand wird nicht zurückgenommen.
        if (EinkaufStatusUebergang.IstEndzustand(status))
            return BestellungRuecknahme.Keine;

        // Verglichen wird nur der Tag, nicht die Uhrzeit.
        var heuteErledigt = lieferdatumIst is { } ist
                         && ist.Date == eingangstag.Date;

        // The first flag says whether the delivery was completed on the receipt day, and the
        // second additionally requires accounting approval. The status only reverts from
        // Zugestellt to Bestellt when both hold; otherwise the new status is null, meaning
        // unchanged.
        return new BestellungRuecknahme(
            heuteErledigt,
            heuteErledigt && istBuchhaltungFreigegeben,
            status == EinkaufBestellStatus.Zugestellt && heuteErledigt && istBuchhaltungFreigegeben
                ? EinkaufBestellStatus.Bestellt
                : null);
    }
}
