using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

/// <summary>Welche Angabe die Richtung einer Rechnungskorrektur führt: der Code am Beleg vor den Metadaten.</summary>
public static class KorrekturFuehrungsregel
{
    public sealed record Fuehrung(KorrekturRichtung? Richtung);

    public static Fuehrung Lies(Dokument d) => new(BelegForderungsRegel.Richtung(d));
}
