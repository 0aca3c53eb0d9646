namespace BribeRio.SharedModels.Tax.Euer;

public enum AnlageNutzungsbewertung
{
    GepruefterWert = 1
}
