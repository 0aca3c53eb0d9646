/*
 * Turns the yearly dissolution slices of one Sammelposten vintage into non-cash depreciation
 * events for the timeline. The slices come from SammelpostenRechner.Aufloesung. Each slice is
 * dated on the last day of its fiscal year and kept only if that day lies inside the requested
 * range, both ends inclusive.
 */
using System;
using System.Collections.Generic;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Was der Rechner pro Jahr der Zeitachse liefert: ein unbares Abschreibungsereignis je Wirtschaftsjahr
/// mit dem Betrag der Auflösung, datiert auf das Ende des Wirtschaftsjahrs.
/// </summary>
public static class SammelpostenEreignisFabrik
{
    public static IReadOnlyList<EuerTaxEvent> FuerZeitraum(SammelpostenJahrgang? jahrgang, DateTime von, DateTime bis)
    {
        // An inverted range or a missing vintage yields an empty list; times of day are ignored in
        // all comparisons.
        if (jahrgang is null || von.Date > bis.Date)
        {
            return Array.Empty<EuerTaxEvent>();
        }

        // An invalid start month falls back to January.
        int firstarten = jahrgang.WirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : jahrgang.WirtschaftsjahrBeginnMonat;
        List<EuerTaxEvent> ergebnis = new();
        // Example: fiscal year 2024 with start month 7 ends on 2025-06-30; with start month 1 it
        // ends on 2024-12-31.
        foreach (AfaScheibe scheibe in SammelpostenRechner.Aufloesung(jahrgang))
        {
            // Das Ende des Wirtschaftsjahrs ist der Stichtag des Ereignisses.
            DateTime endet = new DateTime(scheibe.Wirtschaftsjahr, firstarten, 1).AddYears(1).AddDays(-1);
            if (endet.Date < von.Date || endet.Date > bis.Date)
            {
                continue;
            }

            // Zahlbetrag is 0 and IstUnbar is set because no money moves. The depreciation
            // component carries the negated slice amount, so it lowers profit.
            ergebnis.Add(new EuerTaxEvent
            {
                Quelle = EuerVorgangQuelle.Beleg,
                QuelleId = 0,
                Nummer = 0,
                Text = $"Sammelposten {jahrgang.Wirtschaftsjahr} ({jahrgang.AnzahlGueter} Wirtschaftsgüter)",
                TaxCashFlowDate = endet,
                Herkunft = ZeitachsenHerkunft.Berechnung,
                Periode = EuerPeriode.AusStichtag(endet, firstarten),
                Zahlbetrag = 0m,
                IstUnbar = true,
                Komponenten = new[]
                {
                    new EuerTaxComponent
                    {
                        Feld = EuerFieldKey.Depreciation,
                        Betrag = -scheibe.Betrag,
                        Gewinnwirksam = true,
                        Grundlage = SammelpostenRechner.Grundlage
                    }
                }
            });
        }

        return ergebnis;
    }
}
