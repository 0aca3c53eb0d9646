namespace BribeRio.SharedModels.Mahnwesen;

public static class MahnSaldo
{
    /// <summary>Storniert ist ein Beleg mit Stornovermerk oder im Status "Storniert".</summary>
    public static bool IstStorniert(Dokument beleg) =>
        beleg != null
        && (beleg.Storniert
            || string.Equals(beleg.DokumentStatus?.Trim(), "Storniert", StringComparison.OrdinalIgnoreCase));
}
