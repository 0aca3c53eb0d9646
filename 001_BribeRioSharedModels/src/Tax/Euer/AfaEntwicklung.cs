using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Die für die AfA relevanten Stammdaten eines Anlageguts.
/// </summary>
public sealed class AfaAnlagegut
{
    /// <summary>
    /// Depreciation is computed from this base; acquisition cost is not used by AfaEreignisFabrik.
    /// </summary>
    public decimal Bemessungsgrundlage { get; init; }
    public decimal Anschaffungskosten { get; init; }
    public DateTime Beginn { get; init; }
    public int NutzungsdauerMonate { get; init; }
    public AfaMethode Methode { get; init; } = AfaMethode.Linear;
    /// <summary>
    /// Values outside 1..12 are treated as a calendar fiscal year (1) wherever this is read.
    /// </summary>
    public int WirtschaftsjahrBeginnMonat { get; init; } = 1;
    public int QuellBelegId { get; init; }

    /// <summary>Bezeichnung für die Buchungszeile.</summary>
    public string Bezeichnung { get; init; } = string.Empty;

    /// <summary>
    /// Endet die Nutzung mit diesem Datum (Verkauf, Verschrottung, Entnahme), entfallen die
    /// linearen Scheiben ab dem Wirtschaftsjahr des Abgangs.
    /// </summary>
    public DateTime? AbgangDatum { get; init; }
    /// <summary>
    /// Carried with the asset but not read by the event factory; only AbgangDatum affects the
    /// slices.
    /// </summary>
    public decimal? AbgangErloes { get; init; }
}

/// <summary>
/// Entwickelt ein Anlagegut in die einzelnen AfA-Ereignisse.
/// </summary>
/// <remarks>
/// Zwei Aufgaben bleiben getrennt: der <b>Verlauf</b> (alle Scheiben) ist die Entwicklung --
/// daraus ergibt sich der Restbuchwert. <b>Buchbar</b> sind die AfA-Beträge, deren
/// Buchungstag am Ende des Wirtschaftsjahrs im gewählten Ausschnitt liegt.
/// </remarks>
public static class AfaEreignisFabrik
{
    /// <summary>
    /// Der vollständige Abschreibungsverlauf eines Guts.
    /// </summary>
    public static IReadOnlyList<AfaScheibe> Verlauf(AfaAnlagegut gut)
    {
        if (gut is null)
        {
            // A null asset yields an empty schedule rather than an exception.
            return Array.Empty<AfaScheibe>();
        }

        var wjBeginnMonat = gut.WirtschaftsjahrBeginnMonat is < 1 or > 12
            ? 1
            : gut.WirtschaftsjahrBeginnMonat;

        // Methods other than linear and low-value asset, such as Sammelposten, produce no slices
        // here; pooled assets are handled elsewhere.
        return gut.Methode switch
        {
            AfaMethode.GeringwertigesWirtschaftsgut => AfaRechner.Sofortabzug(gut.Bemessungsgrundlage, gut.Beginn, wjBeginnMonat),
            AfaMethode.Linear => AfaRechner.Linear(
                gut.Bemessungsgrundlage, gut.Beginn, gut.NutzungsdauerMonate, wjBeginnMonat),
            _ => Array.Empty<AfaScheibe>(),
        };
    }

    /// <summary>
    /// Die im WJ-Ausschnitt buchbaren AfA-Ereignisse.
    /// </summary>
    public static IReadOnlyList<EuerTaxEvent> FuerZeitraum(
        AfaAnlagegut gut,
        DateTime von,
        DateTime bis)
    {
        // An inverted range, or a null asset, yields no events.
        if (gut is null || von.Date > bis.Date)
        {
            return Array.Empty<EuerTaxEvent>();
        }

        var wjBeginnMonat = gut.WirtschaftsjahrBeginnMonat is < 1 or > 12
            ? 1
            : gut.WirtschaftsjahrBeginnMonat;

        var scheiben = Verlauf(gut);
        // Disposal removes linear slices from the disposal fiscal year onward; an immediate
        // write-off in that year stays.
        if (gut.AbgangDatum.HasValue)
        {
            var abgangsJahr = EuerPeriode.AusStichtag(gut.AbgangDatum.Value, wjBeginnMonat).Wirtschaftsjahr;
            scheiben = AfaRechner.BisZumAbgang(scheiben, abgangsJahr);
        }

        var grundlage = gut.Methode == AfaMethode.GeringwertigesWirtschaftsgut ? AfaRechner.GrundlageGwg : AfaRechner.Grundlage;
        var ereignisse = new List<EuerTaxEvent>();

        foreach (var scheibe in scheiben)
        {
            // Each slice is booked on the last day of its fiscal year, so a window ending mid-year
            // books nothing for that year.
            var buchungsTag = LetzterTagDesWirtschaftsjahres(scheibe.Wirtschaftsjahr, wjBeginnMonat);
            // Buchung am Wirtschaftsjahr-Ende: liegt es außerhalb des Ausschnitts, entsteht hier nichts.
            if (buchungsTag.Date < von.Date || buchungsTag.Date > bis.Date)
            {
                continue;
            }

            // Depreciation is non-cash: the payment amount is zero and only the component affects
            // profit.
            ereignisse.Add(new EuerTaxEvent
            {
                Quelle = Buchhaltung.EuerVorgangQuelle.Beleg,
                QuelleId = gut.QuellBelegId,
                Nummer = gut.QuellBelegId,
                Text = gut.Bezeichnung,
                TaxCashFlowDate = buchungsTag,
                Herkunft = ZeitachsenHerkunft.Berechnung,
                Periode = EuerPeriode.AusStichtag(buchungsTag, wjBeginnMonat),
                Zahlbetrag = 0m,
                IstUnbar = true,
                Komponenten = new[]
                {
                    // Als Ausgabe mit negativem Betrag.
                    new EuerTaxComponent
                    {
                        // Negated so the amount counts as an expense in the profit report.
                        Feld = EuerFieldKey.Depreciation,
                        Betrag = -scheibe.Betrag,
                        Gewinnwirksam = true,
                        Grundlage = grundlage,
                    },
                },
            });
        }

        return ereignisse;
    }

    /// <summary>
    /// For example year 2024 with the fiscal year starting in July gives 2025-06-30; with month 1
    /// it gives 2024-12-31.
    /// </summary>
    private static DateTime LetzterTagDesWirtschaftsjahres(int wirtschaftsjahr, int beginnMonat)
    {
        var yearBegins = new DateTime(wirtschaftsjahr, beginnMonat, 1);
        return yearBegins.AddYears(1).AddDays(-1);
    }
}
