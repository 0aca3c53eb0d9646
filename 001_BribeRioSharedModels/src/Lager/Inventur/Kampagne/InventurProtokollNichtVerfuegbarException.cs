/*
 * Signals that the database lacks the campaign log table or the reopen function, and sorts
 * database error messages into that case or not. The fixed message tells the user that the
 * campaign keeps working but can only be reopened after the migration.
 */
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Die Datenbank kennt das Protokoll der Inventur-Kampagne noch nicht.
/// </summary>
public sealed class InventurProtokollNichtVerfuegbarException : InvalidOperationException
{
    public const string Meldung =
        "Die Datenbank kennt das Protokoll der Inventur-Kampagne noch nicht "
        + "(Migration 246 fehlt). Die Kampagne funktioniert weiter; wieder öffnen "
        + "lässt sie sich erst danach.";

    /// <summary>
    /// The message text is always the fixed Meldung. Only the inner exception varies.
    /// </summary>
    public InventurProtokollNichtVerfuegbarException(Exception? innere = null)
        : base(Meldung, innere)
    {
    }

    /// <summary>
    /// Ob eine Fehlermeldung von der Datenbank bedeutet, dass das Protokoll
    /// nicht da ist.
    /// </summary>
    public static bool IstFehlend(string? meldung)
    {
        // An empty or missing message never counts as a missing log.
        if (string.IsNullOrWhiteSpace(meldung))
        {
            return false;
        }

        // If PGRST204 appears, the result is false, even when other codes listed below also
        // appear.
        if (meldung.Contains("PGRST204", StringComparison.Ordinal))
        {
            return false;
        }
        // The message must name the log table or the reopen function, so errors about missing
        // unrelated objects are not counted.
        if (!meldung.Contains("inventur_kampagne_protokoll", StringComparison.OrdinalIgnoreCase)
            && !meldung.Contains("inventur_kampagne_wieder_oeffnen", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Any one marker is enough: a PostgREST code, SQLSTATE 42P01 (undefined table) or 42883
        // (undefined function), or an English or German phrase meaning the object was not found.
        // Example: "PGRST205 … inventur_kampagne_protokoll" gives true.
        return meldung.Contains("PGRST205", StringComparison.Ordinal)
            || meldung.Contains("PGRST202", StringComparison.Ordinal)
            || meldung.Contains("42P01", StringComparison.Ordinal)
            || meldung.Contains("42883", StringComparison.Ordinal)
            || meldung.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
            || meldung.Contains("could not find the", StringComparison.OrdinalIgnoreCase)
            || meldung.Contains("Ungültiger Objektname", StringComparison.OrdinalIgnoreCase)
            || meldung.Contains("Invalid object name", StringComparison.OrdinalIgnoreCase);
    }
}
