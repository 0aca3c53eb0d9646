/*
 * Plain data carriers for batch bookings, bulk transfers and permission checks. Positions carry a
 * product id and a quantity, the batch result counts succeeded and failed positions next to a
 * message list, and the permission result is built through its two factory methods.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager;

/// <summary>
/// Batchbuchen (Batch-Buchung, Stapelbetrieb).
/// </summary>
public class BatchBuchungPosition
{
    public int ProduktId { get; set; }
    public int Menge { get; set; }
    public string Referenz { get; set; } = "";
    public string Notiz { get; set; } = "";
}

public class BatchBuchungErgebnis
{
    public BatchBuchungStatus Status { get; set; }
    public int ErfolgreichePositionen { get; set; }
    public int FehlgeschlagenePositionen { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add messages without a null check.
    /// </summary>
    public List<string> Fehler { get; set; } = new();
}

/// <summary>
/// Sammelumbuchung: viele Positionen von einem Lagerort zum anderen.
/// </summary>
public class SammelUmbuchungPosition
{
    public int ProduktId { get; set; }
    public int Menge { get; set; }
}

/// <summary>
/// Ergebnis einer Berechtigungspruefung.
/// </summary>
public class LagerBerechtigungResult
{
    public bool Erlaubt { get; set; }
    public string Meldung { get; set; } = "";

    public static LagerBerechtigungResult Ok() => new() { Erlaubt = true };

    /// <summary>
    /// Sets both fields, while Ok leaves the message at its empty default.
    /// </summary>
    public static LagerBerechtigungResult Verweigert(string meldung) => new() { Erlaubt = false, Meldung = meldung };
}
