using System.Collections.Generic;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Eine Datenzeile eines Positionsverzeichnisses mit den Feldern, die der Abgleich heranzieht.
/// </summary>
public readonly record struct PositionsZeile(
    string? ArtikelNr, string? Bezeichnung, decimal Menge, string? Einheit);

/// <summary>
/// Ein zugeordnetes Zeilen-Paar mit seiner Punktzahl.
/// </summary>
public sealed record PositionsPaar(
    int NoteIndex, int RechnungIndex, double Punktzahl, bool IstTextzeile);

/// <summary>Stellschrauben des Abgleichs.</summary>
public sealed record PositionsAbgleichOptionen
{
    /// <summary>Mindestpunkte je zugeordnetem Paar.</summary>
    public double PaarSchwelle { get; init; } = 0.6;

    /// <summary>Freie Zusatztoleranz für Rechnungszeilen.</summary>
    public int FreieZusatzzeilen { get; init; } = 1;

    /// <summary>Abzug je unerklärter Rechnungszeile.</summary>
    public double ZusatzzeilenAbzug { get; init; } = 0.04;

    /// <summary>Obergrenze des Abzugs für unerklärte Rechnungszeilen.</summary>
    public double ZusatzzeilenAbzugMax { get; init; } = 0.2;

    /// <summary>Sicherheitsdeckel der Matrix (n·m).</summary>
    public long MaxMatrixFelder { get; init; } = 40_000;
}

/// <summary>
/// Ergebnis eines Abgleichs.
/// </summary>
public sealed record PositionsAbgleichErgebnis(
    double? Aehnlichkeit,
    IReadOnlyList<PositionsPaar> Paare,
    IReadOnlyList<int> NoteOhnePartner,
    IReadOnlyList<int> RechnungOhnePartner,
    int NoteBeweiszeilen,
    int RechnungBeweiszeilen,
    int TextzeilenTreffer,
    int TextzeilenGesamt,
    string? AbbruchGrund);
