using BribeRio.SharedModels.Services;

namespace BribeRio.SharedModels.Buchhaltung;

/// <summary>
/// Zahlungslage eines Belegs: Aufteilung in echte Zahlungen und Korrekturbuchungen,
/// das Zuflussdatum und ob ein Zahlungsdatum brauchbar ist.
/// </summary>
public static class BelegOffenePostenRechner
{
    /// <summary>Ein Datum gilt als brauchbar, wenn es gesetzt ist und nach 1900 liegt (kein Platzhalter).</summary>
    public static bool IstBrauchbaresZahlungsdatum(DateTime? datum) =>
        datum is { } d && d.Year > 1900 && d != DateTime.MaxValue;

    /// <summary>
    /// Summe der echten Zahlungen und Summe der Korrekturen; Korrekturbuchungen sind negativ
    /// gebucht und zählen als positive Korrektur.
    /// </summary>
    public static (decimal Bezahlt, decimal Korrektur) SplitZahlungen(IEnumerable<ZahlungseingangModel>? zahlungen)
    {
        var liste = (zahlungen ?? Enumerable.Empty<ZahlungseingangModel>()).Where(z => z != null).ToList();
        decimal korrektur = -liste.Where(ZahlungenChronologisch.IstKorrektur).Sum(z => z.Betrag);
        decimal bezahlt = liste.Where(z => !ZahlungenChronologisch.IstKorrektur(z)).Sum(z => z.Betrag);
        return (bezahlt, korrektur);
    }

    /// <summary>Das späteste brauchbare Datum der echten Zahlungen; null ohne solche.</summary>
    public static DateTime? ErmittleZuflussdatum(IEnumerable<ZahlungseingangModel>? zahlungen) =>
        (zahlungen ?? Enumerable.Empty<ZahlungseingangModel>())
            .Where(z => z != null && !ZahlungenChronologisch.IstKorrektur(z))
            .Select(z => (DateTime?)z.Zahlungsdatum)
            .Where(IstBrauchbaresZahlungsdatum)
            .Max();
}
