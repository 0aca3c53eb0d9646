/*
 * Checks whether an order closing may be released. Each unmet condition adds a German blocker
 * message: the defect report is not closed in the office, a route card is active, a time booking
 * is open, or an employee has no cost rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Auftragsabschluss;

public static class AuftragsabschlussRegeln
{
    public static AuftragsabschlussPruefergebnis PruefeFreigabe(AuftragsabschlussPruefkontext kontext)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        var blocker = new List<string>();
        if (!kontext.MangelberichtImBueroAbgeschlossen)
        {
            blocker.Add("Der Mängelbericht ist im Büro noch nicht abgeschlossen.");
        }

        if (kontext.HatAktiveLaufkarte)
        {
            blocker.Add("Mindestens eine Laufkarte wird noch aktiv bearbeitet.");
        }

        if (kontext.HatOffeneZeitbuchung)
        {
            blocker.Add("Mindestens eine Zeitbuchung ist noch offen.");
        }

        // Names are trimmed, blanks are dropped, and duplicates are removed without regard to
        // case, keeping the first spelling seen. The rest are sorted, so "x " and "X" give one
        // message.
        foreach (string mitarbeiter in kontext.MitarbeiterOhneKostensatz
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
        {
            blocker.Add("Für " + mitarbeiter + " fehlt ein zum Buchungszeitpunkt gültiger Kostensatz.");
        }

        return new AuftragsabschlussPruefergebnis(blocker);
    }
}
