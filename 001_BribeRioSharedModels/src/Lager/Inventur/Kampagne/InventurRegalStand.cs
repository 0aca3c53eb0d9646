using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Stand <b>eines</b> Regals innerhalb der Kampagne: Kennzahlen, Phase und der Stand je Platz.
/// </summary>
public sealed record InventurRegalStand(
    InventurRegalSchluessel Schluessel,
    InventurKennzahlen Kennzahlen,
    InventurKampagnePhase Phase,
    IReadOnlyList<InventurKampagnenPlatzStand> Plaetze);
