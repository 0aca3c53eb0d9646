namespace BribeRio.SharedModels.Services.ERechnung
{
    /// <summary>Schweregrad eines ERechnungs-Befunds.</summary>
    public enum Severity { Error, Warning, Information }
}
