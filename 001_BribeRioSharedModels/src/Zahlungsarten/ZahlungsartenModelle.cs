namespace BribeRio.SharedModels.Zahlungsarten;

/// <summary>Der Zustand zur einfachen Zahlungsart am Kunden.</summary>
/// <remarks>
/// <para><see cref="NichtEingerichtet"/> und eine <b>leere</b> Liste sind verschieden: <i>Migration 363 nicht
/// eingespielt</i> ist nicht gleich <i>noch nichts angelegt</i>.</para>
/// </remarks>
public sealed class ZahlungsartenStand
{
    /// <summary>Der Stand der (noch) nicht eingerichteten Datenbank.</summary>
    public static ZahlungsartenStand NichtEingerichtet { get; } =
        new() { Eingerichtet = false };

    /// <summary><c>true</c>, wenn Migration 363 aufgebracht ist.</summary>
    public bool Eingerichtet { get; init; }

    /// <summary>Die im Verzeichnis geführten Zahlungsarten — leer, wenn noch keine angelegt ist.</summary>
    public IReadOnlyList<ZahlungsartZeile> Zeilen { get; init; } = Array.Empty<ZahlungsartZeile>();
}

/// <summary>Wie oft der Wert gerade als Zahlungsart benutzt wird.</summary>
public sealed record ZahlungsartVerwendung(int Kunden, int Zahlungen)
{
    /// <summary><c>true</c>, wenn der Wert weder bei einem Kunden noch bei einer Zahlung steht.</summary>
    public bool Unbenutzt => Kunden == 0 && Zahlungen == 0;
}

/// <summary>
/// Raised when a write reaches a database without the setup. The unavailable source raises it for
/// create, change, delete and customer rename, but never for reads.
/// </summary>
public sealed class ZahlungsartenNichtEingerichtetException : Exception
{
    public ZahlungsartenNichtEingerichtetException()
        : base("Eigene Zahlungsarten sind in dieser Datenbank noch nicht eingerichtet (Migration 363).") { }
}

/// <summary>Die Zahlungsart wurde inzwischen geändert.</summary>
public sealed class ZahlungsartKonfliktException : Exception
{
    /// <summary>
    /// Carries no inner exception, unlike the duplicate error, so callers can tell the cause only
    /// by the type.
    /// </summary>
    public ZahlungsartKonfliktException()
        : base("Die Zahlungsart wurde inzwischen geändert.") { }
}

/// <summary>Die Zahlungsart gibt es bereits.</summary>
public sealed class ZahlungsartDoppeltException : Exception
{
    /// <summary>
    /// Keeps the error that revealed the duplicate, if one is given. Passing null leaves
    /// InnerException unset.
    /// </summary>
    public ZahlungsartDoppeltException(Exception? inner = null)
        : base("Die Zahlungsart gibt es schon.", inner) { }
}
