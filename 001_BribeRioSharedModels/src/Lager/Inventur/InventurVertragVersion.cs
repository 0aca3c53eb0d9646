using System.Globalization;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Versionsstand der mobilen Inventur-Abgleich-Schnittstelle.
/// </summary>
public static class InventurVertragVersion
{
    /// <summary>
    /// Die aktuelle Fassung.
    /// </summary>
    public const int Aktuell = 1;

    /// <summary>
    /// Die älteste Fassung, die der Server noch annimmt.
    /// </summary>
    public const int Mindestens = 1;

    /// <summary>
    /// Der Kopfname, unter dem der Client seine Fassung überträgt.
    /// </summary>
    public const string Kopf = "X-BribeRio-InventurVertrag";

    /// <summary>
    /// Liest die Fassung aus dem Kopfwert.
    /// 
    /// <para>Fehlt der Wert oder ist er nicht lesbar bzw. nicht positiv, gilt
    /// die aktuelle Fassung.</para>
    /// </summary>
    public static int Lies(string? kopfwert)
    {
        // A missing or blank header counts as the current version, so clients that send no header
        // pass the check.
        if (string.IsNullOrWhiteSpace(kopfwert))
        {
            return Aktuell;
        }

        // The value is trimmed and parsed culture-independently. " 2 " gives 2, while "0", "-3",
        // "1.0" and "abc" all give Aktuell. Only a readable positive number can therefore fail the
        // check.
        return int.TryParse(kopfwert.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var wert)
            && wert > 0
                ? wert
                : Aktuell;
    }

    public static VertragsPruefung Pruefe(string? kopfwert)
    {
        var gesehen = Lies(kopfwert);

        // The client is older than the server, so the client has to be updated.
        if (gesehen < Aktuell)
        {
            return new VertragsPruefung(false,
                $"Diese BribeRio-Installation spricht die Fassung {gesehen} der mobilen " +
                $"Inventur; der Server erwartet mindestens {Aktuell}. Bitte aktualisieren " +
                $"Sie BribeRio und starten Sie den Abgleich erneut.");
        }

        // The client is newer than the server, so the client should retry later rather than
        // update.
        if (gesehen > Aktuell)
        {
            return new VertragsPruefung(false,
                $"Diese BribeRio-Installation spricht die Fassung {gesehen} der mobilen " +
                $"Inventur, der Server erst {Aktuell}. Der Server wird gerade aktualisiert — " +
                $"versuchen Sie es in einigen Minuten noch einmal.");
        }

        return VertragsPruefung.Ok;
    }
}

/// <summary>
/// Das Ergebnis der Prüfung — ob die Installation spricht, was der Server kann.
/// </summary>
public sealed record VertragsPruefung(bool Passt, string? Meldung)
{
    /// <summary>
    /// A single shared instance for every passing check; as a record it compares by value.
    /// </summary>
    public static readonly VertragsPruefung Ok = new(true, null);
}
