namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Preisart eines Angebots. Nur anhängen:
/// 0 = FesterGesamtpreis → bindender Positions-/Angebotssummenpreis.
/// </summary>
public enum AngebotPreisart
{
    /// <summary>
    /// Zero is the default, so a quote with no price type set counts as binding.
    /// </summary>
    FesterGesamtpreis = 0,
    UnverbindlicherPreisrahmen = 1,
    AbrechnungNachAufwand = 2,
}
