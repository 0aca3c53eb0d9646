namespace BribeRio.SharedModels.Lager.Belegkette;

/// <summary>Welcher Lagerhinweis zu einem Glied der Belegkette gehört.</summary>
public enum BelegketteLagerHinweis
{
    /// <summary>
    /// NichtGesetzt is first, so an unset value reads as no hint rather than a real one.
    /// </summary>
    NichtGesetzt,
    AbgangAusVorgaenger,
    AltmusterRueckbuchungUndNeuabgang,
    NummerWiederverwendet,
    LieferscheinBezug,
    VersandBezug,
    KeineLagerpositionen,
    OhneKettenbuchung,
}

/// <summary>Ob ein Glied der Belegkette auf das Lager gebucht ist.</summary>
public enum BelegketteLagerart
{
    NichtGesetzt,
    Gebucht,
    NichtGebucht,
    Unklar,
}
