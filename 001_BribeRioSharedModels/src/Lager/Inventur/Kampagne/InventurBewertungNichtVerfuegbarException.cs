namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Migration 247 (festgeschriebener Bewertungs-EK) laeuft noch nicht: die Datenbank kennt die Spalte
/// inventur.ek_netto_gebucht noch nicht. Feste Meldung, damit der veraltete Datenbankstand klar benannt wird.
/// Bei fehlender Migration wird ohne festgeschriebenen EK gerechnet.
/// </summary>
public sealed class InventurBewertungNichtVerfuegbarException : InvalidOperationException
{
    /// <summary>Spalte der Migration 247.</summary>
    public const string Spalte = "ek_netto_gebucht";
    /// <summary>
    /// The text is fixed so the outdated database state is always named the same way.
    /// </summary>
    public const string Meldung = "Die Datenbank kennt festgeschriebene Einkaufspreise der Inventur noch nicht (Migration 247 fehlt). Differenzwerte werden mit dem aktuellen Einkaufspreis gerechnet; die Kampagne funktioniert weiter.";

    public InventurBewertungNichtVerfuegbarException(Exception? innere = null)
        : base(Meldung, innere)
    {
    }

    /// <summary>Nur eine Spalten-/Schema-Meldung fuer ek_netto_gebucht gilt als noch nicht angewendete Migration.</summary>
    public static bool IstFehlend(string? meldung)
    {
        // A null or blank message is never treated as a missing migration.
        if (string.IsNullOrWhiteSpace(meldung)) return false;
        // The message must name the column and also carry one of the known missing-column markers.
        // Any other error is not treated as a missing migration.
        return meldung.Contains(Spalte, StringComparison.OrdinalIgnoreCase)
            && (meldung.Contains("PGRST204", StringComparison.Ordinal)
                || meldung.Contains("42703", StringComparison.Ordinal)
                || meldung.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
                || meldung.Contains("could not find the", StringComparison.OrdinalIgnoreCase)
                || meldung.Contains("Ungültiger Spaltenname", StringComparison.OrdinalIgnoreCase)
                || meldung.Contains("Invalid column name", StringComparison.OrdinalIgnoreCase));
    }
}
