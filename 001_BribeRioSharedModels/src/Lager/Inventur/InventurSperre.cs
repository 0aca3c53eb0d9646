using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Sperre des Bestandskerns gegen eine offene Inventur: Solange für einen Lagerplatz eine
/// Inventur nicht im Endzustand ist, wird der angefragte Vorgang abgelehnt.
/// </summary>
public static class InventurSperre
{
    /// <summary>Liefert die Sperre, wenn für den Lagerplatz eine Inventur noch nicht im Endzustand ist.</summary>
    public static InventurSperrErgebnis Pruefe(int lagerortId, LagerVorgang vorgang,
        IEnumerable<LagerplatzInventur> offeneInventuren)
    {
        // A null sequence or null entries count as no inventory; only the first non-final
        // inventory for the location is used for the message.
        var inventur = (offeneInventuren ?? []).FirstOrDefault(i =>
            i is not null && i.LagerortId == lagerortId && !InventurStatusMaschine.IstEndzustand(i.Status));
        if (inventur is null)
        {
            return InventurSperrErgebnis.Frei;
        }

        // Without an inventory number the id is shown instead, e.g. "#42", and is also returned as
        // the number.
        var nummer = string.IsNullOrWhiteSpace(inventur.InventurNummer)
            ? $"#{inventur.Id}" : inventur.InventurNummer;
        return new InventurSperrErgebnis(true,
            $"Für diesen Lagerplatz läuft gerade die Inventur {nummer} " +
            $"(Status: {InventurTexte.StatusLabel(inventur.Status)}). " +
            $"{VorgangLabel(vorgang)} ist erst nach Abschluss oder Storno der Inventur wieder möglich.",
            inventur.Id, nummer);
    }

    /// <summary>
    /// Unknown operations fall back to the enum name so new values still produce a message.
    /// </summary>
    private static string VorgangLabel(LagerVorgang vorgang) => vorgang switch
    {
        LagerVorgang.Einbuchen => "Einbuchen",
        LagerVorgang.Ausbuchen => "Ausbuchen",
        LagerVorgang.Umbuchen => "Umbuchen",
        LagerVorgang.BestandKorrigieren => "Bestand korrigieren",
        LagerVorgang.Archivieren => "Lagerplatz archivieren oder sperren",
        LagerVorgang.Loeschen => "Lagerplatz löschen",
        _ => vorgang.ToString()
    };
}
