namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Only 1 is named, so the default 0 matches no member.
    /// </summary>
    public enum BankAutopilotStandPruefung
    {
        Bestaetigt = 1
    }
}
