namespace BribeRio.SharedModels.Lager.Inventur
{
    /// <summary>Ob eine laufende Inventur einen Lagervorgang sperrt, mit Meldung und der sperrenden Inventur.</summary>
    public sealed record InventurSperrErgebnis(bool IstGesperrt, string? Meldung, int? InventurId, string? InventurNummer)
    {
        public static InventurSperrErgebnis Frei { get; } = new(false, null, null, null);
    }
}
