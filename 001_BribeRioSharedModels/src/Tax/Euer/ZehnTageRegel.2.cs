using System;
using System.Globalization;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Das Ergebnis der Zehn-Tage-Regel:
/// <see cref="ZehnTageBefundArt.NichtEntscheidbar"/> heißt, der § 11-Vorbehalt
/// gilt und die Periode bleibt unverändert.
/// </summary>
public sealed class ZehnTageBefund
{
    /// <summary>Die Art des Ergebnisses.</summary>
    public ZehnTageBefundArt Art { get; init; }

    /// <summary>
    /// Die Periode nach der Regel; bei
    /// <see cref="ZehnTageBefundArt.NichtAnwendbar"/> die unveränderte,
    /// bei <see cref="ZehnTageBefundArt.NichtEntscheidbar"/> die,
    /// mit der gerechnet wurde.
    /// </summary>
    public EuerPeriode Periode { get; init; }

    /// <summary>
    /// Der <see cref="EuerHinweisGrund"/> bei
    /// <see cref="ZehnTageBefundArt.NichtEntscheidbar"/>; sonst leer.
    /// </summary>
    public EuerHinweisGrund? Hinweis { get; init; }

    /// <summary>
    /// Die auf dieser Firma gerechnete Zehn-Tage-Grenze, wenn eine hinterlegt
    /// war; sonst leer (§ 11 Abs. 2 S. 2 i. V. m. Satz 1 EStG).
    /// </summary>
    public int? KurzeZeitTage { get; init; }

    /// <summary>
    /// Ob der Zahlungstag als im Jahreswechselfenster liegend ausgewiesen
    /// wird, gerechnet nach dem Wirtschaftsjahrbeginn.
    /// </summary>
    public bool ImJahreswechselfenster { get; init; }
}

/// <summary>
/// Die Zehn-Tage-Regel nach § 11 Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG: eine
/// regelmäßig wiederkehrende Zahlung, die kurze Zeit um den Jahreswechsel
/// fällig und gezahlt wird, wird dem Jahr ihrer wirtschaftlichen
/// Zugehörigkeit zugeordnet, nicht dem Zahlungstag.
/// <para>
/// §-Referenzen an Code gelten ausschließlich für dieses Gesetz: § 11
/// Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG (Muster-IDs im Code:
/// <c>P11-*</c>).
/// </para>
/// </summary>
public static class ZehnTageRegel
{
    /// <summary>
    /// Prüft eine Ereigniszeile auf das Jahreswechselfenster und liefert
    /// Ersatzzeile oder Markierung.
    /// </summary>
    /// <param name="ereignis">Die Ereigniszeile mit
    /// <see cref="EuerTaxEvent.Zahlbetrag"/>-Vorzeichen.</param>
    /// <param name="regelwerk">
    /// Das AFA-Regelwerk mit der Grenze <c>P11-KURZE-ZEIT-TAGE</c>;
    /// ohne hinterlegte Grenze ist die Regel nicht entscheidbar.
    /// </param>
    /// <param name="wirtschaftsjahrBeginnMonat">
    /// Der Beginnmonat nach § 4a EStG; <c>1</c> kalendergleich.
    /// </param>
    public static ZehnTageBefund Pruefe(
        EuerTaxEvent? ereignis,
        AfaRegelwerk? regelwerk,
        int wirtschaftsjahrBeginnMonat)
    {
        // default(EuerPeriode) is returned here because there is no event to take a period from.
        if (ereignis == null)
        {
            return Unveraendert(default, null);
        }

        EuerPeriode periode = ereignis.Periode;
        if (!ereignis.RegelmaessigWiederkehrend)
        {
            return Unveraendert(periode, null);
        }
        // The check order matters: non-recurring or unpaid events return before the limit is
        // looked up, so they never get the "limit not stored" hint.
        if (!TaxDatum.IstGesetzt(ereignis.TaxCashFlowDate))
        {
            return Unveraendert(periode, null);
        }

        DateTime zahlungstag = ereignis.TaxCashFlowDate!.Value.Date;
        int beginn = Beginnmonat(wirtschaftsjahrBeginnMonat);
        // The limit is read at the payment date, so a changed rule value applies by payment, not
        // by due date.
        int? tage = KurzeZeitTage(regelwerk, zahlungstag);
        // The window flag is set to true without checking the date, because the window cannot be
        // computed without a limit.
        if (!tage.HasValue)
        {
            // § 11 Abs. 2 Satz 2 i. V. m. Satz 1 EStG: ohne hinterlegte
            // Grenze der kurzen Zeit kann die Regel nicht entschieden werden.
            return new ZehnTageBefund
            {
                Art = ZehnTageBefundArt.NichtEntscheidbar,
                Periode = periode,
                Hinweis = EuerHinweisGrund.ZehnTageGrenzeNichtHinterlegt,
                ImJahreswechselfenster = true,
            };
        }

        int n = tage.Value;
        DateTime? jahreswechsel = Jahreswechsel(zahlungstag, beginn, n);
        if (!jahreswechsel.HasValue)
        {
            return Unveraendert(periode, null);
        }

        DateTime grenze = jahreswechsel.Value;
        // With n = 10 and a boundary on 01.01.2025, due dates from 22.12.2024 to 10.01.2025 count:
        // ten days before and ten days from the boundary.
        DateTime fruehesterFaelligkeitstag = grenze.AddDays(-n);
        DateTime spaetesterFaelligkeitstag = grenze.AddDays(n - 1);
        // The missing due date is only reported once the payment is known to lie inside the
        // window; payments outside the window return unchanged above.
        if (!TaxDatum.IstGesetzt(ereignis.DueDate))
        {
            return new ZehnTageBefund
            {
                Art = ZehnTageBefundArt.NichtEntscheidbar,
                Periode = periode,
                Hinweis = EuerHinweisGrund.ZehnTageRegelOhneFaelligkeit,
                KurzeZeitTage = n,
                ImJahreswechselfenster = true,
            };
        }

        DateTime faellig = ereignis.DueDate!.Value.Date;
        // A due date outside the window leaves the period as it is, but the window flag stays true
        // through Unveraendert(periode, n).
        if (faellig < fruehesterFaelligkeitstag || faellig > spaetesterFaelligkeitstag)
        {
            return Unveraendert(periode, n);
        }

        // Nach dem Jahreswechsel gezahlt: dem Vorjahr zugeordnet. Davor
        // gezahlt: dem Folgejahr nur, wenn die Fälligkeit am oder nach dem
        // Jahreswechsel liegt.
        int wirtschaftsjahr;
        // Paid on or after the boundary always moves back one year, even when the due date is
        // after the boundary as well.
        if (zahlungstag >= grenze)
        {
            wirtschaftsjahr = periode.Wirtschaftsjahr - 1;
        }
        else if (faellig < grenze)
        {
            // Paid and due before the boundary: the payment already belongs to its own year.
            return Unveraendert(periode, n);
        }
        else
        {
            wirtschaftsjahr = periode.Wirtschaftsjahr + 1;
        }

        return new ZehnTageBefund
        {
            Art = ZehnTageBefundArt.Verschoben,
            Periode = periode.MitWirtschaftsjahr(
                wirtschaftsjahr, Grund(ereignis, zahlungstag, faellig, n)),
            KurzeZeitTage = n,
            ImJahreswechselfenster = true,
        };
    }

    /// <summary>
    /// Ob der Zahlungstag in das Jahreswechselfenster fällt; ohne hinterlegte
    /// Grenze <c>false</c>.
    /// </summary>
    public static bool LiegtImJahreswechselfenster(
        DateTime? zahlungstag,
        AfaRegelwerk? regelwerk,
        int wirtschaftsjahrBeginnMonat)
    {
        if (!TaxDatum.IstGesetzt(zahlungstag))
        {
            return false;
        }
        DateTime tag = zahlungstag!.Value.Date;
        int? tage = KurzeZeitTage(regelwerk, tag);
        if (!tage.HasValue)
        {
            return false;
        }
        return Jahreswechsel(
            tag, Beginnmonat(wirtschaftsjahrBeginnMonat), tage.Value) != null;
    }

    /// <summary>
    /// Die näheste Wirtschaftsjahresgrenze, die höchstens <c>n</c>
    /// Kalendertage vom Zahlungstag entfernt liegt; liegen beide Grenzen im
    /// Fenster, gewinnt die nähere, bei Gleichstand die aktuelle. Ohne
    /// passende Grenze leer.
    /// </summary>
    private static DateTime? Jahreswechsel(DateTime zahlungstag, int beginn, int n)
    {
        int wirtschaftsjahr = EuerPeriode.AusStichtag(zahlungstag, beginn).Wirtschaftsjahr;
        // 9998 is the limit because the following boundary is one year later and DateTime ends at
        // year 9999.
        if (wirtschaftsjahr < 1 || wirtschaftsjahr > 9998)
        {
            return null;
        }
        DateTime aktuell = new(wirtschaftsjahr, beginn, 1);
        DateTime folgend = aktuell.AddYears(1);
        // Example with start month 1 and n = 10: paid on 31.12.2024 gives 365 days to 01.01.2024
        // and 1 day to 01.01.2025, so 01.01.2025 is the boundary; paid on 10.01.2025 gives 9 days,
        // which is within n - 1.
        int tageZurAktuellen = (zahlungstag - aktuell).Days;
        int tageZurFolgenden = (folgend - zahlungstag).Days;
        // The window before the boundary is n days long and the window after it is n - 1 days, the
        // same as the due-date range in Pruefe.
        bool imFenster1 = tageZurAktuellen <= n - 1;
        bool imFenster2 = tageZurFolgenden <= n;
        if (imFenster1 && imFenster2)
        {
            return tageZurAktuellen <= tageZurFolgenden ? aktuell : folgend;
        }
        if (imFenster1)
        {
            return aktuell;
        }
        return imFenster2 ? folgend : null;
    }

    /// <summary>
    /// Der für die Einordnung maßgebliche Startmonat — Werte außerhalb von
    /// 1 bis 12 fallen auf das Kalenderjahr zurück.
    /// </summary>
    private static int Beginnmonat(int monat) => monat >= 1 && monat <= 12 ? monat : 1;

    /// <summary>
    /// Die auf dieser Firma hinterlegte Grenze der Regel in Kalendertagen am
    /// Zahlungstag (§ 11 Abs. 2 Satz 2 i. V. m. Satz 1 EStG). Eine amtliche
    /// Grenze ist nicht bekannt und wird nicht gerechnet; nichts hinterlegt
    /// heißt null.
    /// </summary>
    private static int? KurzeZeitTage(AfaRegelwerk? regelwerk, DateTime stichtag)
    {
        decimal? wert = regelwerk?.WertZumStichtag("P11-KURZE-ZEIT-TAGE", stichtag);
        if (!wert.HasValue || wert.Value <= 0m)
        {
            return null;
        }
        // Nur ganze Kalendertage bis höchstens 366; alles andere gilt wie
        // eine fehlende Hinterlegung.
        return wert.Value == decimal.Truncate(wert.Value) && wert.Value <= 366m
            ? (int)wert.Value
            : null;
    }

    /// <summary>
    /// Die Herleitung im Bezug auf § 11 Abs. 1 Satz 2 und Abs. 2 Satz 2 EStG.
    /// </summary>
    private static string Grund(
        EuerTaxEvent e,
        DateTime zahlungstag,
        DateTime faellig,
        int n)
    {
        // A payment of zero counts as income and cites Abs. 1.
        string artikel = e.Zahlbetrag >= 0m
            ? "§ 11 Abs. 1 Satz 2 EStG"
            : "§ 11 Abs. 2 Satz 2 EStG";
        CultureInfo de = CultureInfo.GetCultureInfo("de-DE");
        return artikel +
               " — regelmäßig wiederkehrend, fällig am " +
               faellig.ToString("dd.MM.yyyy", de) +
               " und gezahlt am " +
               zahlungstag.ToString("dd.MM.yyyy", de) +
               ", beides innerhalb von " +
               n.ToString(de) + (n == 1 ? " Tag" : " Tagen") +
               " um den Jahreswechsel";
    }

    /// <summary>
    /// ImJahreswechselfenster here only means a limit was known, not that the date was tested;
    /// callers pass n only after the window check.
    /// </summary>
    private static ZehnTageBefund Unveraendert(EuerPeriode periode, int? tage = null) => new()
    {
        Art = ZehnTageBefundArt.NichtAnwendbar,
        Periode = periode,
        KurzeZeitTage = tage,
        ImJahreswechselfenster = tage.HasValue,
    };
}
