namespace BribeRio.SharedModels.Tax.UStJahr;

public enum UStJahrSollquelleArt
{
    UstVa2026 = 1
}
