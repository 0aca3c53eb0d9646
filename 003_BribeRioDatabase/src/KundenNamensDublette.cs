/*
 * Decides whether an existing customer matches a new name. Surnames and first names are compared
 * trimmed and case-insensitively, and a salutation must only match when both sides have one.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>Teilt den Namensvergleich der Kundenanlage fuer die Serverpruefung.</summary>
public static class KundenNamensDublette
{
    /// <summary>
    /// Null becomes empty, so null, empty and whitespace-only values all compare equal.
    /// </summary>
    public static string Kern(string? wert) => (wert ?? string.Empty).Trim();

    public static bool GleicherTeil(string? a, string? b) =>
        string.Equals(Kern(a), Kern(b), StringComparison.OrdinalIgnoreCase);

    public static bool AnredePasst(string? a, string? b) =>
        Kern(a).Length == 0 || Kern(b).Length == 0 || GleicherTeil(a, b);

    public static bool Gleich(Kunde kunde, string? vorname, string? nachname, string? anrede)
    {
        ArgumentNullException.ThrowIfNull(kunde);
        return GleicherTeil(kunde.Nachname, nachname)
            && GleicherTeil(kunde.Vorname, vorname)
            && AnredePasst(kunde.Anrede, anrede);
    }
}
