namespace BribeRio.SharedModels.Services
{
    public enum KorrekturWirkung
    {
        UnverminderteMenge = 1
    }
}
