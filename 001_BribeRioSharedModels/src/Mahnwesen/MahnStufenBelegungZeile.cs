using System;

namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>Ein Stufen-Stand so, wie er aus der Datenbank kam.</summary>
public sealed record MahnStufenBelegungZeile(
    long Id,
    int RechnungId,
    int Stufe,
    int MahnbelegId,
    int Version,
    string Bearbeiter,
    DateTime GeaendertAmUtc);
