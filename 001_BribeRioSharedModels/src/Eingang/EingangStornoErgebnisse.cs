namespace BribeRio.SharedModels.Eingang;

/// <summary>Ergebnis der Storno-Prüfung eines Eingangs und die Positionen, die es betrifft.</summary>
public sealed record EingangStornoErgebnis(
    EingangStornoCode Code,
    IReadOnlyList<EingangStornoBetroffenePosition> BetroffenePositionen);

/// <summary>Eine vom Storno betroffene Position.</summary>
public sealed record EingangStornoBetroffenePosition(
    int PositionsNr,
    string Bezeichnung,
    int? ReparaturId,
    DateTime? AnWerkstattUebergebenAmUtc);

/// <summary>Ergebnis der Lösch-Prüfung mit der Zahl der Positionen und Anhänge, die mitgingen.</summary>
public sealed record EingangLoeschErgebnis(
    EingangLoeschCode Code,
    int AnzahlPositionen,
    int AnzahlAnhaenge);
