namespace BribeRio.SharedModels.Helper;

/// <summary>
/// Wandelt Gleitkommazahlen in decimal. NaN und Unendlich werden 0 statt einer
/// OverflowException; Werte außerhalb des decimal-Bereichs werden begrenzt.
/// </summary>
public static class DezimalWandlung
{
    public static decimal AusDouble(double wert)
    {
        if (double.IsNaN(wert) || double.IsInfinity(wert)) return 0m;
        if (wert >= (double)decimal.MaxValue) return decimal.MaxValue;
        if (wert <= (double)decimal.MinValue) return decimal.MinValue;
        return (decimal)wert;
    }

    public static decimal AusFloat(float wert) => AusDouble(wert);
}
