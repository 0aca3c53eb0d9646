namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Der DATEV-Übertragungszustand eines Stapels: wie oft versucht, zuletzt
/// welche Art, mit welchem Ergebnis, und bei Fehlern der Code samt Hilfe-Adresse.
/// </summary>
public sealed record DatevUebertragungsStand
{
    /// <summary>
    /// Every status field below belongs to this batch; `VersucheAnzahl` counts all attempts.
    /// </summary>
    public int StapelId { get; init; }
    public int VersuchId { get; init; }
    public DatevUebertragungsArt Art { get; init; }
    public string Datenbestand { get; init; } = "";
    public string Umgebung { get; init; } = "";
    public DateTime ErstelltAmUtc { get; init; }
    public string ErstelltVonName { get; init; } = "";

    /// <summary>Wie oft überhaupt versucht wurde ("Versuch 3").</summary>
    public int VersucheAnzahl { get; init; }

    public int BelegbilderAnzahl { get; init; }

    /// <summary>
    /// While `LetzteArt` is null, `LetzterAbgeschlossen` is false.
    /// </summary>
    public string? LetzteArt { get; init; }
    /// <summary>
    /// A null value here is passed to `IstAbschluss` as an empty string.
    /// </summary>
    public string? LetztesErgebnis { get; init; }
    public DateTime? LetztesEreignisUtc { get; init; }

    public string? JobId { get; init; }
    public string? JobAdresse { get; init; }

    public string? FehlerCode { get; init; }
    public string? HilfeAdresse { get; init; }
    public string? Detail { get; init; }

    /// <summary>
    /// Set independently of the last attempt's outcome.
    /// </summary>
    public bool JemalsErfolgreich { get; init; }

    /// <summary>Der letzte Versuch ist abgeschlossen.</summary>
    public bool LetzterAbgeschlossen => LetzteArt != null && DatevUebertragungsWerte.IstAbschluss(LetzteArt, LetztesErgebnis ?? "");
}
