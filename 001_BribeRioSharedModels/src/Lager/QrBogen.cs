using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager;

/// <summary>Eine Bogenseite mit Etiketten eines Formats.</summary>
public sealed record QrBogenSeite(EtikettenFormat Format, IReadOnlyList<QrBogenPlatz> Plaetze);

/// <summary>Ein Platz auf dem Bogen: die Stelle des Etiketts in der Eingabe und seine linke obere Ecke.</summary>
public sealed record QrBogenPlatz(int Index, double X, double Y);
