namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Assistent is 0, so an unset value reads as Assistent.
    /// </summary>
    public enum BankAutopilotModus
    {
        Assistent,
        Automatik,
        Autopilot
    }
}
