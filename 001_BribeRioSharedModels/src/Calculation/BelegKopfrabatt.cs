namespace BribeRio.SharedModels.Calculation;

/// <summary>
/// Der Belegkopfrabatt in Prozent: der gesetzte Prozentrabatt des Belegs, sonst sein
/// <c>RabattPercent</c>; ohne Beleg 0.
/// </summary>
public static class BelegKopfrabatt
{
    /// <summary>
    /// Any non-null ProzentRabatt wins, even 0; no document gives 0.
    /// </summary>
    public static decimal Prozent(Dokument? beleg)
        => beleg?.ProzentRabatt ?? beleg?.RabattPercent ?? 0m;
}
