namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>Der Modus des Bank-Autopiloten für ein einzelnes Konto.</summary>
    public sealed class BankAutopilotKonto
    {
        public string Iban { get; set; } = "";
        public BankAutopilotModus Modus { get; set; }
    }
}
