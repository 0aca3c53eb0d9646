namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Meldungen, mit denen eine Inventurbuchung abgewiesen wird, wenn sich Zählung oder Bestand seit der
/// Erfassung geändert haben. Beide Backends melden denselben Wortlaut.
/// </summary>
public static class InventurBuchungsMeldungen
{
    public static string ZaehlungHatSichGeaendert(int positionId, int istMenge) =>
        $"Die Zählung der Position #{positionId} hat sich geändert (erfasst: {istMenge}). Bitte neu laden und erneut buchen.";

    public static string BestandHatSichGeaendert(int produktId, int sollMenge, int bestandJetzt) =>
        $"Der Bestand von Artikel #{produktId} hat sich seit der Zählung geändert (Soll {sollMenge}, jetzt {bestandJetzt}). Bitte nachzählen.";
}
