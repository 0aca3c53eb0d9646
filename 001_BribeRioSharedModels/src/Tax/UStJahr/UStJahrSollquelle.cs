namespace BribeRio.SharedModels.Tax.UStJahr;

public enum UStJahrSollquelle
{
    VoranmeldungenUndSonder,
    ManuellBelegt
}
