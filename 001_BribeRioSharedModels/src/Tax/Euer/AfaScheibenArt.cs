namespace BribeRio.SharedModels.Tax.Euer;

public enum AfaScheibenArt
{
    Sofortabzug,
    Staffel,
    Degressiv,
    Linear
}
