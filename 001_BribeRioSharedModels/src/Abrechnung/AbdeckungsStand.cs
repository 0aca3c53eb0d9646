namespace BribeRio.SharedModels.Abrechnung;

/// <summary>
/// Teilweise is 0, so a default or unset value reads as Teilweise.
/// </summary>
public enum AbdeckungsStand
{
    Teilweise,
    VollstaendigSicher,
    VollstaendigUnsicher,
    NurBetrag
}
