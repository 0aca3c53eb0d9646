namespace BribeRio.SharedModels.Tax.Dfv;

public enum DfvQuellart
{
    EinzelneVoranmeldungen = 1
}
