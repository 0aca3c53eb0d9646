using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Die Antwort zum Lesen der eigenen Felder, mit dem Stand je Modul.
/// </summary>
public sealed record EigeneFelderLesenAntwort
{
    /// <summary>
    /// This is empty, not null, when the property is absent from the JSON. An explicit null still
    /// deserializes as null.
    /// </summary>
    public IReadOnlyList<EigeneFelderModulStand> Module { get; init; } =
        Array.Empty<EigeneFelderModulStand>();
}

/// <summary>
/// Der Stand eines Moduls.
/// </summary>
public sealed record EigeneFelderModulStand
{
    /// <summary>Der Schlüssel des Moduls, einer aus
    /// <see cref="EigeneFelderKi.Module"/>.</summary>
    public string Modul { get; init; } = "";

    public string Name { get; init; } = "";

    /// <summary>
    /// Null leaves the count unknown, which is not the same as zero records.
    /// </summary>
    public int? Datensaetze { get; init; }

    public bool DarfVorschlagen { get; init; }

    /// <summary>Alle eigenen Felder des Moduls.</summary>
    public IReadOnlyList<EigenesFeldStand> Felder { get; init; } =
        Array.Empty<EigenesFeldStand>();

    public string? OffenerVorschlag { get; init; }
}

/// <summary>
/// Ein eigenes Feld.
/// </summary>
public sealed record EigenesFeldStand
{
    public string Schluessel { get; init; } = "";
    public string Name { get; init; } = "";
    public string Typ { get; init; } = "Freitext";

    public bool InListe { get; init; }

    /// <summary>
    /// This is a double, while BreiteMin and BreiteMax are whole numbers, so a width can fall
    /// between two whole values.
    /// </summary>
    public double Breite { get; init; }

    public string? Schriftfarbe { get; init; }
    public string? Hintergrund { get; init; }

    public int Position { get; init; }

    public int? Werte { get; init; }

    public bool Loeschbar { get; init; }

    public IReadOnlyList<string> Hinweise { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Beispiele { get; init; } = Array.Empty<string>();
}
