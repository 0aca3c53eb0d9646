namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Art der Recherche nach einer <see cref="LeistungNichtErbrachtUntergrund"/>.
/// </summary>
public enum LeistungNichtErbrachtUntergrund
{
    KundeHatLeistungsumfangReduziert = 0,
    AuftragTeilweiseStorniert = 1,
    LeistungNichtAusfuehrbar = 2,
    IrrtuemlichAbgerechnet = 3,
    SonstigerGrund = 4
}

/// <summary>
/// Restwirkung einer Pauschalminderung (im Sonderfall PausCH allein dokumentiert – keine
/// materielle Werteinschätzung durch DokuFluss).
/// </summary>
public enum LeistungRestwirkung
{
    /// <summary>
    /// EntfaelltEndgueltig is 0 and so the default when nothing is chosen.
    /// </summary>
    EntfaelltEndgueltig = 0,
    WirdSpaeterErbracht = 1
}

/// <summary>
/// Art einer Leistungsposition im fachlichen Beleg.
/// </summary>
public enum LeistungspositionArt
{
    /// <summary>
    /// Menge is 0 and the default kind of position.
    /// </summary>
    Menge = 0,
    Pauschale = 1
}

/// <summary>
/// Wie eine Pauschalminderung berechnet wird. Im PausCH-Sonderfall ausschließlich
/// <see cref="VollstaendigNichtErbracht"/>.
/// </summary>
public enum PauschalMinderungModus
{
    /// <summary>Leistung insgesamt nicht erbracht → Rückgängigmachung des vollen Pauschalbetrags.</summary>
    VollstaendigNichtErbracht = 0,
    /// <summary>
    /// Percentage share of the flat amount, as opposed to the fixed amount below.
    /// </summary>
    AnteilProzent = 1,
    FesterKorrekturbetrag = 2
}
