using System;

namespace BribeRio.SharedModels.Kontierung;

/// <summary>
/// Quellen von Kontierungsvorschlägen. Ein effektiver Vorschlag kann auch aus
/// einer Kombination mehrerer Quellen entstehen.
/// </summary>
[Flags]
public enum KontierungsQuelle
{
    /// <summary>
    /// These are bit flags, so values combine. For example, Historie | RegelEngine is 8 + 32 = 40.
    /// Keine is 0, and HasFlag(Keine) is always true, so test for it with equality.
    /// </summary>
    Keine = 0,
    GlobalesBasismodell = 1 << 0,
    FirmenMapping = 1 << 1,
    PartnerDefault = 1 << 2,
    Historie = 1 << 3,
    Aehnlichkeit = 1 << 4,
    RegelEngine = 1 << 5,
    MlNet = 1 << 6,
    Benutzer = 1 << 7,
    /// <summary>
    /// Validierung is 256 and does not fit in a byte. The underlying type must stay int or wider.
    /// </summary>
    Validierung = 1 << 8
}
