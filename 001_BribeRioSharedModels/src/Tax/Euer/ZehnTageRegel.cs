/*
 * Decides whether a recurring payment made near 1 January moves to the neighbouring business year.
 * Pruefe reads the day count from the rule set through KurzeZeitTage and finds the nearest 1
 * January with Jahreswechsel. It then checks the economic year, the due date and ImFenster, and
 * either shifts the period or returns it unchanged. When an input needed for the decision is
 * missing, the result is "not decidable" with a hint, never a guess. LiegtImJahreswechselfenster
 * uses the same two helpers to answer only whether the payment day lies in the window.
 */
using System;
using System.Globalization;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Ergebnis der Prüfung einer Zahlung nach der 10-Tage-Regel.
/// </summary>
public sealed class ZehnTageBefund
{
    public ZehnTageBefundArt Art { get; init; }

    public EuerPeriode Periode { get; init; }

    public EuerHinweisGrund? Hinweis { get; init; }

    public int? KurzeZeitTage { get; init; }

    /// <summary>
    /// True for every undecidable result, and for an unchanged result only once a day count was
    /// found.
    /// </summary>
    public bool ImJahreswechselfenster { get; init; }
}

/// <summary>
/// Die 10-Tage-Regel für regelmäßig wiederkehrende Zahlungen kurze Zeit um den
/// Jahreswechsel (§ 11 Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG).
/// </summary>
public static class ZehnTageRegel
{
    /// <summary>
    /// Prüft, ob die Zahlung einem anderen Wirtschaftsjahr zuzuordnen ist. Fehlt eine
    /// Angabe, die dafür nötig ist, wird nicht geraten, sondern "nicht entscheidbar"
    /// mit dem passenden Hinweis gemeldet.
    /// </summary>
    public static ZehnTageBefund Pruefe(
        EuerTaxEvent? ereignis,
        AfaRegelwerk? regelwerk,
        int wirtschaftsjahrBeginnMonat)
    {
        if (ereignis is null)
        {
            return Unveraendert(default);
        }

        var periode = ereignis.Periode;
        if (!ereignis.RegelmaessigWiederkehrend || !TaxDatum.IstGesetzt(ereignis.TaxCashFlowDate))
        {
            return Unveraendert(periode);
        }

        var zahlungstag = ereignis.TaxCashFlowDate!.Value.Date;
        // The count is read at the payment day, so a rule set with dated entries applies the value
        // that was valid then.
        var kurzeZeit = KurzeZeitTage(regelwerk, zahlungstag);
        if (!kurzeZeit.HasValue)
        {
            return Unentschieden(periode, EuerHinweisGrund.ZehnTageGrenzeNichtHinterlegt);
        }

        var tage = kurzeZeit.Value;
        // A payment near no 1 January cannot be moved; this returns before the count is passed on,
        // so the window flag stays false.
        var wechsel = Jahreswechsel(zahlungstag, tage);
        if (!wechsel.HasValue)
        {
            return Unveraendert(periode);
        }

        var grenze = wechsel.Value;
        var wirtschaftlichesJahr = ereignis.EuerWirtschaftlichesJahr;
        if (wirtschaftlichesJahr is < 1 or > 9999)
        {
            return Unentschieden(periode, EuerHinweisGrund.ZehnTageRegelWirtschaftlichesJahrUngueltig, tage);
        }

        // Example with 10 days: a payment on 5 Jan 2027 gives a boundary of 1 Jan 2027 and an
        // expected year of 2026, and a payment on 28 Dec 2026 gives the same boundary and an
        // expected year of 2027.
        var erwartetesJahr = zahlungstag >= grenze ? grenze.Year - 1 : grenze.Year;
        // If the stated economic year differs from the expected one, the payment already belongs
        // to the year it was paid in.
        if (wirtschaftlichesJahr.HasValue && wirtschaftlichesJahr.Value != erwartetesJahr)
        {
            return Unveraendert(periode, tage);
        }

        var gesetzlich = TaxDatum.OderNull(ereignis.EuerGesetzlicheFaelligkeit);
        var faellig = gesetzlich ?? TaxDatum.OderNull(ereignis.DueDate);
        // A tax payment without a statutory due date is undecidable if its plain due date is
        // missing or falls tage to tage+2 days after 1 January, which is 11 to 13 January for 10
        // days.
        if (ereignis.IstSteuerzahlung && !gesetzlich.HasValue
            && (!faellig.HasValue || MoeglicheFristverlaengerung(faellig.Value, grenze, tage)))
        {
            return Unentschieden(periode, EuerHinweisGrund.ZehnTageRegelOhneGesetzlicheFaelligkeit, tage);
        }

        if (faellig.HasValue && !ImFenster(faellig.Value.Date, grenze, tage))
        {
            return Unveraendert(periode, tage);
        }

        if (!wirtschaftlichesJahr.HasValue)
        {
            return Unentschieden(periode, EuerHinweisGrund.ZehnTageRegelOhneWirtschaftlichesJahr, tage);
        }

        if (!faellig.HasValue)
        {
            return Unentschieden(periode, EuerHinweisGrund.ZehnTageRegelOhneFaelligkeit, tage);
        }

        // The target date is 31 December of the closing year for a payment made on or after 1
        // January, and 1 January itself for a payment made before it; AusStichtag maps that date
        // into the business year given by the start month.
        var ziel = EuerPeriode.AusStichtag(
            zahlungstag >= grenze ? grenze.AddDays(-1) : grenze,
            wirtschaftsjahrBeginnMonat);

        return new ZehnTageBefund
        {
            Art = ZehnTageBefundArt.Verschoben,
            Periode = periode.MitWirtschaftsjahr(
                ziel.Wirtschaftsjahr,
                Grund(ereignis, zahlungstag, faellig.Value.Date, wirtschaftlichesJahr.Value, tage)),
            KurzeZeitTage = tage,
            ImJahreswechselfenster = true
        };
    }

    /// <summary>Ob der Zahlungstag innerhalb der kurzen Zeit um einen Jahreswechsel liegt.</summary>
    public static bool LiegtImJahreswechselfenster(
        DateTime? zahlungstag,
        AfaRegelwerk? regelwerk,
        int wirtschaftsjahrBeginnMonat)
    {
        if (!TaxDatum.IstGesetzt(zahlungstag))
        {
            return false;
        }

        var tag = zahlungstag!.Value.Date;
        var tage = KurzeZeitTage(regelwerk, tag);
        return tage.HasValue && Jahreswechsel(tag, tage.Value).HasValue;
    }

    /// <summary>
    /// Der 1. Januar, in dessen Nähe der Zahlungstag liegt; liegt er bei beiden, der
    /// nähere. <c>null</c>, wenn keiner nahe genug liegt.
    /// </summary>
    private static DateTime? Jahreswechsel(DateTime zahlungstag, int tage)
    {
        // With 10 days the window runs from 22 December (10 days before) to 10 January (9 days
        // after), and 11 January is outside; ImFenster uses the same bounds.
        var jahresbeginn = new DateTime(zahlungstag.Year, 1, 1);
        var nachBeginn = (zahlungstag - jahresbeginn).Days;
        // Year 9999 has no following 1 January, and year 1 is kept out of nahBeginn, so
        // grenze.AddDays(-1) in Pruefe stays within the range of DateTime.
        DateTime? folgejahr = zahlungstag.Year >= 9999 ? null : jahresbeginn.AddYears(1);
        var vorFolgejahr = folgejahr.HasValue ? (folgejahr.Value - zahlungstag).Days : int.MaxValue;

        var nahBeginn = zahlungstag.Year > 1 && nachBeginn < tage;
        var nahFolgejahr = folgejahr.HasValue && vorFolgejahr <= tage;

        // Both can hold only for very large counts; the nearer date wins, and an exact tie picks
        // the current year's 1 January.
        if (nahBeginn && nahFolgejahr)
        {
            return nachBeginn > vorFolgejahr ? folgejahr : jahresbeginn;
        }

        if (nahBeginn)
        {
            return jahresbeginn;
        }

        return nahFolgejahr ? folgejahr : null;
    }

    private static bool ImFenster(DateTime tag, DateTime grenze, int tage)
    {
        var abstand = (tag.Date - grenze).Days;
        return abstand >= -tage && abstand < tage;
    }

    private static bool MoeglicheFristverlaengerung(DateTime faellig, DateTime grenze, int tage)
    {
        var abstand = (faellig.Date - grenze).Days;
        return abstand >= tage && abstand <= tage + 2;
    }

    /// <summary>
    /// Die am Stichtag hinterlegte Zahl der Tage; <c>null</c>, wenn sie fehlt oder keine
    /// ganze Zahl von 1 bis 366 ist.
    /// </summary>
    internal static int? KurzeZeitTage(AfaRegelwerk? regelwerk, DateTime stichtag)
    {
        // Values that are not whole numbers, are zero or negative, or are above 366 count as
        // missing, which also keeps the int cast exact.
        var wert = regelwerk?.WertZumStichtag("P11-KURZE-ZEIT-TAGE", stichtag);
        if (!wert.HasValue
            || wert.Value <= 0m
            || wert.Value != decimal.Truncate(wert.Value)
            || wert.Value > 366m)
        {
            return null;
        }

        return (int)wert.Value;
    }

    private static string Grund(
        EuerTaxEvent ereignis,
        DateTime zahlungstag,
        DateTime faellig,
        int wirtschaftlichesJahr,
        int tage)
    {
        // A non-negative amount cites the rule for receipts (Abs. 1), a negative amount the rule
        // for expenses (Abs. 2).
        var paragraf = ereignis.Zahlbetrag >= 0m
            ? "§ 11 Abs. 1 Satz 2 EStG"
            : "§ 11 Abs. 2 Satz 2 EStG";
        // The fixed de-DE culture keeps the reason text the same whatever the culture of the
        // running process.
        var kultur = CultureInfo.GetCultureInfo("de-DE");

        return paragraf +
               " — regelmäßig wiederkehrend, wirtschaftlich dem Kalenderjahr " +
               wirtschaftlichesJahr.ToString(kultur) + " zugeordnet, " +
               (TaxDatum.IstGesetzt(ereignis.EuerGesetzlicheFaelligkeit) ? "gesetzlich " : string.Empty) +
               "fällig am " + faellig.ToString("dd.MM.yyyy", kultur) +
               " und gezahlt am " + zahlungstag.ToString("dd.MM.yyyy", kultur) +
               ", beides innerhalb von " + tage.ToString(kultur) +
               (tage == 1 ? " Tag" : " Tagen") +
               " um den Kalenderjahreswechsel";
    }

    private static ZehnTageBefund Unentschieden(
        EuerPeriode periode,
        EuerHinweisGrund hinweis,
        int? tage = null)
        => new()
        {
            Art = ZehnTageBefundArt.NichtEntscheidbar,
            Periode = periode,
            Hinweis = hinweis,
            KurzeZeitTage = tage,
            ImJahreswechselfenster = true
        };

    private static ZehnTageBefund Unveraendert(EuerPeriode periode, int? tage = null)
        => new()
        {
            Art = ZehnTageBefundArt.NichtAnwendbar,
            Periode = periode,
            KurzeZeitTage = tage,
            ImJahreswechselfenster = tage.HasValue
        };
}
