using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Eine Jahres-Scheibe der AfA.
/// </summary>
public sealed class AfaScheibe
{
    public int Wirtschaftsjahr { get; init; }

    /// <summary>Monate der Nutzungsdauer im betroffenen Wirtschaftsjahr (0 beim Sofortabzug).</summary>
    public int Monate { get; init; }

    /// <summary>Die AfA-Buchung dieser Scheibe.</summary>
    public decimal Betrag { get; init; }

    public decimal RestbuchwertDanach { get; init; }
}

/// <summary>
/// Errechnet den vollständigen AfA-Verlauf eines Anlageguts aus den Stammdaten.
/// </summary>
/// <remarks>
/// <para>
/// Bemessungsgrundlage / Anschaffungskosten (AK) • Nutzungsdauer (§ 7 Abs. 1) •
/// Restbuchwert (RBW) • Wirtschaftsjahr (WJ).
/// </para>
/// <para>
/// Die lineare AfA ist anteilig nach den im Wirtschaftsjahr enthaltenen Monaten der
/// Nutzungsdauer. Die letzte Scheibe ist die Schlusskorrektur — die Summe ergibt exakt
/// die Bemessungsgrundlage, ohne Rundungsreste.
/// </para>
/// </remarks>
public static class AfaRechner
{
    /// <summary>Die Rechtsgrundlage der linearen AfA.</summary>
    public const string Grundlage = "§ 7 Abs. 1 EStG";

    /// <summary>Die Rechtsgrundlage des Sofortabzugs.</summary>
    public const string GrundlageGwg = "§ 6 Abs. 2 EStG";

    /// <summary>
    /// Only linear depreciation uses a useful life; immediate write-off and pool ignore it.
    /// </summary>
    public static bool BrauchtNutzungsdauer(AfaMethode methode) => methode == AfaMethode.Linear;

    /// <summary>
    /// Der vollständige Sofortabzug — die gesamte Bemessungsgrundlage im Anschaffungs-WJ.
    /// </summary>
    public static IReadOnlyList<AfaScheibe> Sofortabzug(
        decimal bemessungsgrundlage, DateTime beginn, int wirtschaftsjahrBeginnMonat = 1)
    {
        if (bemessungsgrundlage <= 0m)
        {
            return Array.Empty<AfaScheibe>();
        }

        var wjBeginnMonat = wirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : wirtschaftsjahrBeginnMonat;
        // Acquisition before the start month belongs to the previous fiscal year: March 2024 with
        // a July start falls in fiscal year 2023.
        var jahr = beginn.Month >= wjBeginnMonat ? beginn.Year : beginn.Year - 1;

        return new[]
        {
            new AfaScheibe { Wirtschaftsjahr = jahr, Monate = 0, Betrag = bemessungsgrundlage, RestbuchwertDanach = 0m },
        };
    }

    /// <summary>
    /// Schneidet den Verlauf am Abgang ab — Scheiben ab dem Abgangs-Wirtschaftsjahr entfallen,
    /// außer einem Sofortabzug im Abgangsjahr.
    /// </summary>
    public static IReadOnlyList<AfaScheibe> BisZumAbgang(
        IReadOnlyList<AfaScheibe> verlauf, int abgangsWirtschaftsjahr)
    {
        // Null and empty both give an empty list.
        if (verlauf is null || verlauf.Count == 0)
        {
            return Array.Empty<AfaScheibe>();
        }

        var ergebnis = new List<AfaScheibe>(verlauf.Count);
        foreach (var scheibe in verlauf)
        {
            if (scheibe.Wirtschaftsjahr < abgangsWirtschaftsjahr)
            {
                ergebnis.Add(scheibe);
                continue;
            }

            if (scheibe.Wirtschaftsjahr == abgangsWirtschaftsjahr && scheibe.Monate == 0)
            {
                // Sofortabzug: nicht zeitanteilig.
                ergebnis.Add(scheibe);
            }
        }

        return ergebnis;
    }

    /// <summary>
    /// Der Restbuchwert nach der letzten Scheibe des Verlaufs.
    /// </summary>
    public static decimal Restbuchwert(decimal bemessungsgrundlage, IReadOnlyList<AfaScheibe> verlauf)
    {
        if (verlauf is null || verlauf.Count == 0)
        {
            return bemessungsgrundlage;
        }

        // Returns the value after the last slice, so after a disposal cut it is the book value at
        // disposal.
        return verlauf[^1].RestbuchwertDanach;
    }

    /// <summary>
    /// Der vollständige Abschreibungsverlauf.
    /// </summary>
    /// <param name="bemessungsgrundlage">Die Bemessungsgrundlage.</param>
    /// <param name="beginn">Anschaffungsdatum.</param>
    /// <param name="nutzungsdauerMonate">ND in Monaten (§ 7 Abs. 1).</param>
    /// <param name="wirtschaftsjahrBeginnMonat">WJ-Beginn — kalenderjahr-gleich = 1.</param>
    public static IReadOnlyList<AfaScheibe> Linear(
        decimal bemessungsgrundlage,
        DateTime beginn,
        int nutzungsdauerMonate,
        int wirtschaftsjahrBeginnMonat = 1)
    {
        // A zero or negative useful life or base gives an empty schedule, and Restbuchwert then
        // returns the full base.
        if (nutzungsdauerMonate <= 0 || bemessungsgrundlage <= 0m)
        {
            return Array.Empty<AfaScheibe>();
        }

        var wjBeginnMonat = wirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : wirtschaftsjahrBeginnMonat;
        // Depreciation runs in whole months starting with the month of acquisition, whatever the
        // day.
        var start = new DateTime(beginn.Year, beginn.Month, 1);

        // Monate je Wirtschaftsjahr ermitteln.
        var jahrFolge = new List<int>();
        var monateProJahr = new List<int>();
        // Months are counted per fiscal year in order. For example 36 months from 2024-04 with a
        // calendar year give 9, 12, 12 and 3 months.
        for (int monat = 0; monat < nutzungsdauerMonate; monat++)
        {
            var eintrag = start.AddMonths(monat);
            var jahr = eintrag.Month >= wjBeginnMonat ? eintrag.Year : eintrag.Year - 1;
            if (jahrFolge.Count == 0 || jahrFolge[^1] != jahr)
            {
                jahrFolge.Add(jahr);
                monateProJahr.Add(0);
            }

            monateProJahr[^1]++;
        }

        var verlauf = new List<AfaScheibe>(jahrFolge.Count);
        decimal gesamt = 0m;
        for (int i = 0; i < jahrFolge.Count; i++)
        {
            decimal betrag;
            // The last slice takes the remainder, so rounding differences land there. For example
            // base 1000 over 36 months with 9/12/12/3: 250.00, 333.33, 333.33, then 83.34.
            if (i == jahrFolge.Count - 1)
            {
                // Schlusskorrektur: der Restbetrag, dass die Summe exakt ergibt.
                betrag = bemessungsgrundlage - gesamt;
            }
            else
            {
                // Rounded to cents away from zero on midpoints; each slice is rounded separately
                // and is not cumulative.
                betrag = decimal.Round(
                    bemessungsgrundlage * monateProJahr[i] / (decimal)nutzungsdauerMonate,
                    2,
                    MidpointRounding.AwayFromZero);
            }

            gesamt += betrag;
            verlauf.Add(new AfaScheibe
            {
                Wirtschaftsjahr = jahrFolge[i],
                Monate = monateProJahr[i],
                Betrag = betrag,
                RestbuchwertDanach = bemessungsgrundlage - gesamt,
            });
        }

        return verlauf;
    }
}
