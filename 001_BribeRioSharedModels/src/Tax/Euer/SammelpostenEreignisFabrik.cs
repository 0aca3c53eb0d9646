/*
 * Turns a pool's yearly slices into EUER tax events. Only slices whose fiscal-year end lies within
 * von to bis (both inclusive, compared by date) are emitted. Each event is non-cash with a payment
 * amount of 0 and carries one profit-relevant depreciation component.
 */
using System;
using System.Collections.Generic;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>Die Auflösungsereignisse des Sammelpostens wie die übrigen jährlichen AfA.</summary>
public static class SammelpostenEreignisFabrik
{
    public static IReadOnlyList<EuerTaxEvent> FuerZeitraum(SammelpostenJahrgang? jahrgang, DateTime von, DateTime bis)
    {
        // A reversed range yields no events.
        if (jahrgang is null || von.Date > bis.Date)
        {
            return Array.Empty<EuerTaxEvent>();
        }

        // An invalid start month falls back to January, as in SammelpostenBauer.Baue.
        var beginn = jahrgang.WirtschaftsjahrBeginnMonat is >= 1 and <= 12 ? jahrgang.WirtschaftsjahrBeginnMonat : 1;
        var events = new List<EuerTaxEvent>();
        foreach (var scheibe in SammelpostenRechner.Aufloesung(jahrgang))
        {
            // The fiscal year's last day: start month 1 gives the last day of December of that
            // year, and start month 7 gives the last day of June of the following year.
            var ende = new DateTime(scheibe.Wirtschaftsjahr, beginn, 1).AddYears(1).AddDays(-1);
            if (ende.Date < von.Date || ende.Date > bis.Date)
            {
                continue;
            }

            events.Add(new EuerTaxEvent
            {
                Quelle = EuerVorgangQuelle.Beleg,
                QuelleId = 0,
                Nummer = 0,
                Text = $"Sammelposten {jahrgang.Wirtschaftsjahr} ({jahrgang.AnzahlGueter} Wirtschaftsgüter)",
                TaxCashFlowDate = ende,
                Herkunft = ZeitachsenHerkunft.Berechnung,
                Periode = EuerPeriode.AusStichtag(ende, beginn),
                Zahlbetrag = 0m,
                IstUnbar = true,
                Komponenten = new[]
                {
                    new EuerTaxComponent
                    {
                        // The slice amount is entered negated and cites the pool's legal basis
                        // from SammelpostenRechner.Grundlage.
                        Feld = EuerFieldKey.Depreciation,
                        Betrag = -scheibe.Betrag,
                        Gewinnwirksam = true,
                        Grundlage = SammelpostenRechner.Grundlage
                    }
                }
            });
        }

        return events;
    }
}
