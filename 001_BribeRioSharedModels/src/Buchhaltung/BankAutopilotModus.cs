namespace BribeRio.SharedModels.Buchhaltung
{
    public enum BankAutopilotModus
    {
        Autopilot,
        Automatik,
        Assistent
    }
}
