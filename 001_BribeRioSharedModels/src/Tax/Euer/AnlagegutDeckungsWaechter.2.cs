using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>Art einer Abweichung zwischen den Anlagegütern und dem Vorgangsbuch.</summary>
public enum AnlagegutDeckungsGrund
{
    None = 0,

    /// <summary>
    /// Im Vorgangsbuch ist für einen Beleg mehr neutralisiert, als seine Güter an
    /// Anschaffungskosten tragen.
    /// </summary>
    ZuVielNeutralisiert = 1,

    /// <summary>
    /// Ein im Prüfzeitraum begonnenes Gut, dessen Beleg im Vorgangsbuch weniger neutralisiert,
    /// als seine Güter an Anschaffungskosten tragen.
    /// </summary>
    ZuWenigNeutralisiert = 2
}

/// <summary>Eine Abweichung zwischen den Anlagegütern eines Belegs und dem Vorgangsbuch.</summary>
public sealed class AnlagegutDeckungsBefund
{
    public int QuellBelegId { get; init; }
    public decimal Anschaffungskosten { get; init; }
    public decimal Neutralisiert { get; init; }
    public AnlagegutDeckungsGrund Grund { get; init; } = AnlagegutDeckungsGrund.None;
}

/// <summary>
/// Vergleicht je Beleg die Anschaffungskosten der Anlagegüter mit den im Prüfzeitraum
/// neutralisierten Aktivierungen des Vorgangsbuchs und meldet jede Abweichung.
/// </summary>
public static class AnlagegutDeckungsWaechter
{
    public static IReadOnlyList<AnlagegutDeckungsBefund> Pruefe(
        IEnumerable<AfaAnlagegut> gueter,
        IEnumerable<EuerTaxEvent> ereignisse,
        DateTime von,
        DateTime bis)
    {
        var befunde = new List<AnlagegutDeckungsBefund>();

        // Geprüft werden nur Güter mit Beleg, zusammengefasst je Beleg.
        var jeBeleg = (gueter ?? Enumerable.Empty<AfaAnlagegut>())
            .Where(g => g != null && g.QuellBelegId > 0)
            .GroupBy(g => g.QuellBelegId)
            .ToList();

        if (jeBeleg.Count == 0)
        {
            return befunde;
        }

        // Events are summed once for all receipts before the loop.
        var neutralisiert = NeutralisiertJeBeleg(ereignisse, von, bis);

        foreach (var beleg in jeBeleg)
        {
            var kosten = beleg.Sum(Deckungsbetrag);
            // Receipts whose goods carry no positive cost are skipped, even if events neutralised
            // something for them.
            if (kosten <= 0m)
            {
                continue;
            }

            // A receipt with no matching event counts as 0 neutralised.
            decimal gedeckt = neutralisiert.TryGetValue(beleg.Key, out var wert) ? wert : 0m;

            // Over-neutralisation is reported regardless of when the goods started; the under case
            // below is not.
            if (gedeckt > kosten)
            {
                befunde.Add(Befund(beleg.Key, kosten, gedeckt, AnlagegutDeckungsGrund.ZuVielNeutralisiert));
                continue;
            }

            // Zu wenig neutralisiert zählt nur für Güter, die im Prüfzeitraum begonnen haben.
            bool imPruefjahrBegonnen = beleg.Any(g => g.Beginn.Date >= von.Date && g.Beginn.Date <= bis.Date);
            if (gedeckt < kosten && imPruefjahrBegonnen)
            {
                befunde.Add(Befund(beleg.Key, kosten, gedeckt, AnlagegutDeckungsGrund.ZuWenigNeutralisiert));
            }
        }

        return befunde;
    }

    private static decimal Deckungsbetrag(AfaAnlagegut g)
    {
        // Acquisition cost is preferred; the assessment base is the fallback when cost is zero or
        // negative.
        return g.Anschaffungskosten > 0m ? g.Anschaffungskosten : g.Bemessungsgrundlage;
    }

    /// <summary>
    /// Neutralisierte Aktivierung je Beleg. Gezählt werden nur die Ereignisse aus Belegen,
    /// deren Zahlungsdatum <b>im Prüfzeitraum</b> liegt.
    /// </summary>
    private static Dictionary<int, decimal> NeutralisiertJeBeleg(IEnumerable<EuerTaxEvent> ereignisse, DateTime von, DateTime bis)
    {
        var je = new Dictionary<int, decimal>();

        foreach (var ereignis in ereignisse ?? Enumerable.Empty<EuerTaxEvent>())
        {
            if (ereignis == null || ereignis.Quelle != EuerVorgangQuelle.Beleg || ereignis.QuelleId <= 0)
            {
                continue;
            }

            if (!ereignis.TaxCashFlowDate.HasValue)
            {
                continue;
            }

            var tag = ereignis.TaxCashFlowDate.Value.Date;
            // Both bounds are inclusive and compared by date only.
            if (tag < von.Date || tag > bis.Date)
            {
                continue;
            }

            // Neutralisiert wird die Aktivierung, mit umgekehrtem Vorzeichen gezählt.
            var aktivierung = -ereignis.Komponenten
                .Where(k => k.Feld == EuerFieldKey.AssetAcquisition)
                .Sum(k => k.Betrag);

            // Events without an acquisition component add no dictionary entry.
            if (aktivierung == 0m)
            {
                continue;
            }

            je[ereignis.QuelleId] = je.TryGetValue(ereignis.QuelleId, out var bisher)
                ? bisher + aktivierung
                : aktivierung;
        }

        return je;
    }

    private static AnlagegutDeckungsBefund Befund(int belegId, decimal kosten, decimal gedeckt, AnlagegutDeckungsGrund grund)
    {
        return new AnlagegutDeckungsBefund
        {
            QuellBelegId = belegId,
            Anschaffungskosten = kosten,
            Neutralisiert = gedeckt,
            Grund = grund
        };
    }
}
