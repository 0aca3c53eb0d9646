namespace BribeRio.SharedModels.Enums
{
    public enum KontierungsHerkunft
    {
        Mensch,
        KI,
        Unbekannt,
    }
}
