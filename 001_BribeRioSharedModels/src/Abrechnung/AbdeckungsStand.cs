namespace BribeRio.SharedModels.Abrechnung;

public enum AbdeckungsStand
{
    VollstaendigSicher,
    VollstaendigUnsicher,
    NurBetrag,
    Teilweise
}
