using System.Globalization;

namespace BribeRio.SharedModels.Befunde;

/// <summary>
/// Der anzuzeigende Status eines Befunds (MIG-2.1) — reine Ableitung aus dem Befund
/// (<see cref="Befund"/>), der gespeicherten Zurückstellung (<see cref="Zurueckstellung"/>) und
/// dem heutigen Datum. Die Frage „gilt eine Zurückstellung noch?" ist hier einmal beantwortet,
/// statt dass jede Seite „Stand gleich und Datum nicht überschritten" für sich nachrechnet.
/// </summary>
public static class Befundstatus
{
    /// <summary>„offen" — ohne gespeicherte Zurückstellung.</summary>
    public const string Offen = "offen";

    /// <summary>„zurückgestellt" — mit gültiger Zurückstellung (gleicher Stand, Datum nicht überschritten).</summary>
    public const string Zurueckgestellt = "zurueckgestellt";

    /// <summary>„wieder offen" — Stand geändert oder Zurückstellung abgelaufen.</summary>
    public const string WiederOffen = "wieder_offen";

    /// <summary>
    /// Status eines einzelnen Befunds samt Begründung: <paramref name="zurueckgestellt"/> ist die
    /// zu <paramref name="befund"/> gespeicherte Zurückstellung (sofern vorhanden), das heutige
    /// Datum dient zur Erkennung einer abgelaufenen Zurückstellung. Weicht der gespeicherte
    /// <see cref="Zurueckstellung.Stand"/> vom Stand des Befunds ab, ist der Befund wieder offen.
    /// </summary>
    public static (string Status, string? Begruendung) Aus(Befund befund, Zurueckstellung? zurueckgestellt, DateTime heute)
    {
        if (zurueckgestellt is null)
        {
            return (Offen, null);
        }

        // A changed Stand reopens the finding before the date is checked, so even an unexpired
        // deferral no longer applies once the finding has changed.
        if (zurueckgestellt.Stand != befund.Stand)
        {
            return (WiederOffen, $"Zurückgestellt am {zurueckgestellt.Am} ({zurueckgestellt.Grund}) — seither geändert.");
        }

        if (Abgelaufen(zurueckgestellt, heute))
        {
            return (WiederOffen, $"Zurückgestellt bis {zurueckgestellt.Bis} ({zurueckgestellt.Grund}) — abgelaufen.");
        }

        // The "bis" part appears only when a Bis date was given; a deferral without one stays
        // deferred until the Stand changes.
        return (Zurueckgestellt, $"Zurückgestellt am {zurueckgestellt.Am}{(zurueckgestellt.Bis is not null ? " bis " + zurueckgestellt.Bis : "")} von {zurueckgestellt.Von}: {zurueckgestellt.Grund}");
    }

    /// <summary>
    /// <c>true</c>, wenn die Zurückstellung ein <c>Bis</c>-Datum hat und dieses <em>vor</em> dem
    /// heutigen Datum liegt (bis zum Ende des angegebenen Tages gültig).
    /// Ohne <c>Bis</c> oder ohne erkennbares Datum gilt die Zurückstellung nicht als abgelaufen.
    /// </summary>
    public static bool Abgelaufen(Zurueckstellung zurueckgestellt, DateTime heute)
    {
        // Bis must match exactly yyyy-MM-dd; any other format counts as never expiring rather than
        // as expired.
        if (zurueckgestellt.Bis is null || !DateTime.TryParseExact(zurueckgestellt.Bis, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime bis))
        {
            return false;
        }

        // Comparing dates only keeps the deferral valid through its last day: with Bis 2024-03-10
        // it is still deferred on the 10th and reopens on the 11th.
        return bis.Date < heute.Date;
    }
}
