namespace BribeRio.SharedModels.Schnittstelle;

/// <summary>
/// Eine Freigabefläche im Schnappschuss. ZugangId ist der Zugang, an dem sie hängt.
/// </summary>
public sealed record SchnittstelleFreigabe(long Id, long ZugangId,
    string Quelle, string Objekt, SchnittstelleFreigabeArt Art,
    IReadOnlyList<string> SchluesselSpalten,
    IReadOnlyList<string> SpaltenLesen, IReadOnlyList<string> SpaltenAnlegen,
    IReadOnlyList<string> SpaltenAendern);

/// <summary>
/// Der Stand des verbundenen Dienstes mit Lizenz- und Update-Zustand und dem Zeitpunkt seiner
/// letzten Meldung, falls es eine gibt.
/// </summary>
public sealed record SchnittstelleDienstStand(long Stand, string Verwaltungsschluessel,
    string DienstAdresse, string DienstFassung, string ZertifikatFingerabdruck,
    string LizenzZustand, string UpdateZustand, DateTime? ZuletztGemeldet);

/// <summary>
/// Die Statistik eines Zugangs.
/// </summary>
public sealed record SchnittstelleZugangStatistik(long ZugangId,
    int AufrufeHeute, int Fehler7Tage, int Schreibvorgaenge7Tage);

/// <summary>
/// Der Schnappschuss: alle Zugänge, alle Datenbanken und alle Freigaben mit ihren Spalten,
/// zusammen mit ihrem Gesamtstand.
/// </summary>
public sealed record SchnittstelleSchnappschuss(long Stand,
    IReadOnlyList<SchnittstelleZugang> Zugaenge,
    IReadOnlyList<SchnittstelleDatenbank> Datenbanken,
    IReadOnlyList<SchnittstelleFreigabe> Freigaben);

/// <summary>
/// Wird geworfen, wenn die Schnittstelle ohne SQL-Server-Betrieb mit Migration 366 benutzt wird.
/// </summary>
public sealed class SchnittstelleNichtVerfuegbarException : InvalidOperationException
{
    /// <summary>
    /// The message is fixed and takes no arguments. Because this is a subclass of
    /// InvalidOperationException, handlers for that type also catch it, so catch this type first
    /// wherever it needs its own handling.
    /// </summary>
    public SchnittstelleNichtVerfuegbarException()
        : base("Die Schnittstelle gibt es nur im SQL-Server-Betrieb mit Migration 366.") { }
}
