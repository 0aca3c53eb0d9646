using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Buchhaltung;

public static class BelegForderungsRegel
{
    /// <summary>
    /// Die Korrekturrichtung des Belegs: der am Beleg gespeicherte Code vor den
    /// Korrektur-Metadaten; null, wenn keins von beiden gesetzt ist.
    /// </summary>
    public static KorrekturRichtung? Richtung(Dokument? d) =>
        d?.KorrekturRichtungCode is { } code
            ? (KorrekturRichtung)code
            : d?.CorrectionMetadata?.KorrekturRichtung;
}
