namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>Meldungen, mit denen das Buchen einer Inventurdifferenz abgelehnt wird.</summary>
public static class InventurBuchungsMeldungen
{
    /// <summary>Die Position trägt nicht mehr die Zählung, aus der die Differenz stammt, oder ist
    /// schon gebucht.</summary>
    public static string ZaehlungHatSichGeaendert(int positionId, int istMenge)
        => $"Die Zählung der Position #{positionId} (Ist {istMenge}) hat sich inzwischen geändert oder " +
           "wurde bereits gebucht. Bitte die Inventur neu laden.";

    /// <summary>Der Bestand weicht vom Soll der Zählung ab; die Differenz stimmt nicht mehr.</summary>
    public static string BestandHatSichGeaendert(int produktId, int sollMenge, int aktuellerBestand)
        => $"Der Bestand von Artikel #{produktId} hat sich seit der Zählung geändert (Soll {sollMenge}, " +
           $"jetzt {aktuellerBestand}). Bitte nachzählen.";
}
