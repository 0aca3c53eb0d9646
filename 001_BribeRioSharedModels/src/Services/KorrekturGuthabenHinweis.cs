using System;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Prüft, ob eine weitere Korrektur auf einer bereits bezahlten Rechnung
/// ein Guthaben bewirkt oder vergrößert.
/// </summary>
public static class KorrekturGuthabenHinweis
{
    /// <summary>
    /// Toleranz für Rundungsgrenzfälle (in Euro).
    /// </summary>
    public const decimal Toleranz = 0.005m;

    /// <param name="ursprungsbetrag">«Rechnungsbetrag» der Ursprungsrechnung.</param>
    /// <param name="bisherigeKorrekturenSigniert">Summe der signierten Gesamtdifferenzen aller bisherigen Externen Korrekturen auf der Ursprungsrechnung.</param>
    /// <param name="dieseSigniert">Gesamtdifferenz der gerade gezogenen Korrektur.</param>
    /// <param name="gezahlt">Was auf der Ursprungsrechnung gezahlt ist.</param>
    /// <returns>Null, wenn die Korrektur kein Guthaben bewirkt.</returns>
    public static KorrekturGuthabenBefund? Pruefe(
        decimal ursprungsbetrag, decimal bisherigeKorrekturenSigniert,
        decimal dieseSigniert, decimal gezahlt)
    {
        // Hebt sie die Summe (oder tut nichts), bewirkt sie keines.
        if (dieseSigniert >= -Toleranz)
            return null;
        if (gezahlt <= Toleranz)
            return null;

        var bisher = Cent(ursprungsbetrag + bisherigeKorrekturenSigniert);
        var neu = Cent(bisher + dieseSigniert);
        var g = Cent(gezahlt);

        // Each side is clamped at zero, so only payment above the total counts.
        var offenVorher = Math.Max(0m, Cent(g - bisher));
        var offenNachher = Math.Max(0m, Cent(g - neu));
        // This is how much that excess grows. Example: total 90, paid 100, correction -30 gives 10
        // before, 40 after, 30 caused.
        var bewirkt = Cent(offenNachher - offenVorher);
        if (bewirkt <= Toleranz)
            return null;

        // This is the previous total still above the payment, zero when already overpaid. It fills
        // two record fields positionally.
        var guthaben = Math.Max(0m, Cent(bisher - g));
        return new KorrekturGuthabenBefund(bisher, g, guthaben,
            Math.Max(0m, neu), offenNachher, bewirkt, guthaben);
    }

    /// <summary>
    /// Halves round away from zero, so -0.005 becomes -0.01.
    /// </summary>
    private static decimal Cent(decimal betrag) => Math.Round(betrag, 2, MidpointRounding.AwayFromZero);
}

public sealed record KorrekturGuthabenBefund(
    decimal RechnungsbetragVorher,
    decimal Gezahlt,
    decimal OffenVorher,
    decimal NeuerRechnungsbetrag,
    decimal GuthabenNachher,
    decimal UeberDenOffenenBetragHinaus,
    decimal MinderungBisGezahlt);
