/*
 * Turns one asset's checked usage tax data for one year into non-cash EÜR events. Erzeuge returns
 * an empty list when there is no tax data or the asset is not in use that year. It returns one
 * blocking event from Sperre when parsing, the usage calculation or a plausibility check fails.
 * Otherwise it returns one annual usage event, followed by one VAT event for each month whose
 * rounded tax is not zero. Every event is built through Ereignis and Komponente, so each one
 * carries the source document id, a payment amount of zero and the raw tax data JSON.
 */
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>Erzeugt belegte jährliche EÜR-Ereignisse aus geprüften Nutzungsdaten.</summary>
public static class AnlageNutzungsEreignisse
{
    public static IReadOnlyList<EuerTaxEvent> Erzeuge(
        Anlagegut anlage,
        int jahr,
        bool? umsatzsteuerPrivatnutzungZulaessig = null)
    {
        // This check runs before the year is validated, so an asset without tax data yields no
        // events even when the year is out of range.
        if (string.IsNullOrWhiteSpace(anlage.AnlageSteuerdatenJson))
        {
            return Array.Empty<EuerTaxEvent>();
        }

        // The year must lie between 1900 and 9998; otherwise an ArgumentOutOfRangeException is
        // thrown before any date is built from it.
        if (jahr is < 1900 or > 9998)
        {
            throw new ArgumentOutOfRangeException(nameof(jahr));
        }

        // The year-end date is used for the annual event and for every blocking event. Only the
        // monthly VAT events use their own dates.
        DateTime stichtag = new(jahr, 12, 31);
        // Use starts on the commissioning date, or on the acquisition date when there is none. The
        // time of day is dropped so it does not affect the month checks below.
        DateTime beginn = (anlage.InbetriebnahmeDatum ?? anlage.Anschaffungsdatum).Date;
        // For example, a use start of 2024-03-01 gives no events for 2023, and a disposal in 2023
        // gives no events for 2024. A disposal within the requested year still produces events.
        if (beginn.Year > jahr || (anlage.AbgangDatum is { } abgangsdatum && abgangsdatum.Year < jahr))
        {
            return Array.Empty<EuerTaxEvent>();
        }

        AnlageSteuerdatenPruefung pruefung = AnlageSteuerdatenRegeln.Parse(anlage.AnlageSteuerdatenJson);
        if (!pruefung.IstBerechenbar)
        {
            // When a result is not computable, its Fehler is taken to be set, and it becomes the
            // text of the blocking event.
            return Sperre(anlage, stichtag, pruefung.Fehler!);
        }

        AnlageSteuerdaten daten = pruefung.Daten!;
        AnlageNutzungErgebnis ergebnis = AnlageSteuerdatenRegeln.BerechneNutzung(daten, jahr);
        if (!ergebnis.IstBerechenbar)
        {
            return Sperre(anlage, stichtag, ergebnis.Fehler!);
        }

        // Single throws if daten.Jahre holds no entry, or more than one entry, for the requested
        // year.
        AnlageNutzungsjahr nutzungsjahr = daten.Jahre.Single(
            j => j.Jahr == jahr);
        // For business assets written off as GWG or pooled, any private share below 100 percent
        // needs a separately checked yearly value. Without it, the asset is blocked instead of a
        // usage amount being derived.
        if (AnlageSteuerdatenRegeln.IstBetriebsvermoegen(daten)
            && anlage.Methode is AfaMethode.GeringwertigesWirtschaftsgut or AfaMethode.Sammelposten
            && nutzungsjahr.BetrieblicheNutzungProzent < 100
            && nutzungsjahr.Bewertung != AnlageNutzungsbewertung.GepruefterWert)
        {
            return Sperre(anlage, stichtag,
                "GWG und Sammelposten erfordern einen gesondert geprüften privaten Jahresnutzungswert; " +
                "Sofortabzug oder Pool-Auflösung sind keine jährlichen Selbstkosten.");
        }

        if (AnlageSteuerdatenRegeln.IstBetriebsvermoegen(daten)
            && anlage.Methode == AfaMethode.Elektrofahrzeug
            && nutzungsjahr.BetrieblicheNutzungProzent < 100
            && nutzungsjahr.Bewertung != AnlageNutzungsbewertung.GepruefterWert)
        {
            return Sperre(anlage, stichtag,
                "Die E-Fahrzeug-Staffel erfordert einen gesondert geprüften privaten Jahresnutzungswert; " +
                "75 % im Anschaffungsjahr sind keine jährlichen Selbstkosten.");
        }

        // Any VAT on private use needs an explicit true here. Both null and false lead to a
        // blocking event.
        if (ergebnis.Umsatzsteuer > 0 && umsatzsteuerPrivatnutzungZulaessig != true)
        {
            return Sperre(anlage, stichtag,
                "Umsatzsteuerstatus und ursprüngliche Vorsteuerberechtigung für die private Wertabgabe sind nicht bestätigt.");
        }

        // A month with a positive base blocks if it ends before use starts or starts after the
        // disposal. For example, with a start of 2024-05-10, April ends 04-30 and blocks. With a
        // disposal on 2024-08-15, September starts 09-01 and blocks, while August passes.
        if (ergebnis.UstMonate.Any(m => (m.Bemessungsgrundlage ?? 0m) > 0
            && (new DateTime(jahr, m.Monat, DateTime.DaysInMonth(jahr, m.Monat)) < beginn
                || anlage.AbgangDatum is { } abgang && new DateTime(jahr, m.Monat, 1) > abgang.Date)))
        {
            return Sperre(anlage, stichtag,
                "Umsatzsteuer auf Privatnutzung liegt vor Nutzungsbeginn oder nach dem Anlagenabgang.");
        }

        List<EuerTaxEvent> ereignisse = new();
        List<EuerTaxComponent> komponenten = new();
        if (ergebnis.Nutzungsentnahme != 0)
        {
            // A usage withdrawal is booked twice. It is a profit-effective amount on the car or
            // disposal book-value field, and it is offset below by a negative, profit-neutral
            // private withdrawal.
            komponenten.Add(Komponente(
                daten.Gueterart == AnlageGueterart.Kfz
                    ? EuerFieldKey.OperatingCarScrapBookValue
                    : EuerFieldKey.AssetDisposalBookValue,
                ergebnis.Nutzungsentnahme, gewinn: true,
                "§ 4 Abs. 1 und § 6 EStG; belegte Nutzungsentnahme"));
            komponenten.Add(Komponente(EuerFieldKey.PrivateWithdrawal, -ergebnis.Nutzungsentnahme, gewinn: false,
                "§ 4 Abs. 4a EStG; Nutzungsentnahme ohne Geldfluss"));
        }

        // A usage contribution books the costs as negative profit-effective components and their
        // sum as a positive, profit-neutral private contribution. For example, AfA 300 and costs
        // 200 on a car give -500 and +500.
        if (ergebnis.BetrieblicheAfa != 0 || ergebnis.BetrieblicheLaufendeKosten != 0)
        {
            if (daten.Gueterart == AnlageGueterart.Kfz)
            {
                komponenten.Add(Komponente(
                    EuerFieldKey.PrivateVehicleUseExpense,
                    -(ergebnis.BetrieblicheAfa + ergebnis.BetrieblicheLaufendeKosten),
                    gewinn: true, "Betriebliche Fahrtkosten des privaten Kfz einschließlich AfA; belegte Nutzungseinlage"));
            }
            else
            {
                if (ergebnis.BetrieblicheAfa != 0)
                {
                    komponenten.Add(Komponente(EuerFieldKey.PrivateAssetDepreciation, -ergebnis.BetrieblicheAfa,
                        gewinn: true, "§ 4 Abs. 4 und § 7 EStG; anteilige AfA des Privatvermögens"));
                }
                if (ergebnis.BetrieblicheLaufendeKosten != 0)
                {
                    komponenten.Add(Komponente(EuerFieldKey.PrivateAssetOperatingExpense,
                        -ergebnis.BetrieblicheLaufendeKosten, gewinn: true,
                        "§ 4 Abs. 4 EStG; belegte betriebliche Nutzungskosten des Privatvermögens"));
                }
            }
            komponenten.Add(Komponente(EuerFieldKey.PrivateContribution,
                ergebnis.BetrieblicheAfa + ergebnis.BetrieblicheLaufendeKosten,
                gewinn: false, "§ 4 Abs. 4a EStG; Nutzungseinlage ohne Geldfluss"));
        }

        // With nothing to book, a neutral zero component still keeps the annual event, which
        // records that the checked yearly value is zero.
        if (komponenten.Count == 0)
        {
            komponenten.Add(Komponente(EuerFieldKey.NeutralTransfer, 0m, gewinn: false,
                "Geprüfter Jahres-Nutzungswert: null"));
        }

        ereignisse.Add(Ereignis(anlage, stichtag, $"Nutzung {jahr}: {anlage.Bezeichnung}", komponenten));

        foreach (AnlageUstNutzungsmonat monat in ergebnis.UstMonate.Where(m => (m.Bemessungsgrundlage ?? 0m) != 0m))
        {
            // Tax is rounded to cents away from zero. For example, a base of 123.45 at 19 percent
            // gives 23.4555, which rounds to 23.46.
            decimal steuer = Math.Round(monat.Bemessungsgrundlage!.Value * monat.Steuersatz / 100m,
                2, MidpointRounding.AwayFromZero);
            // A tiny base can round to zero, for example 0.02 at 19 percent gives 0.0038, which
            // rounds to 0.00. No event is written for such a month.
            if (steuer == 0)
            {
                continue;
            }

            // Each VAT event is dated on the last day of its month.
            DateTime datum = new(jahr, monat.Monat, DateTime.DaysInMonth(jahr, monat.Monat));
            ereignisse.Add(Ereignis(anlage, datum, $"Umsatzsteuer Privatnutzung {monat.Monat:00}/{jahr}: {anlage.Bezeichnung}",
                new[]
                {
                    Komponente(EuerFieldKey.ReceivedVat, steuer, gewinn: true,
                        "§ 3 Abs. 9a, § 10 Abs. 4 und § 13 Abs. 1 Nr. 2 UStG; belegter Nutzungsmonat"),
                    Komponente(EuerFieldKey.PrivateWithdrawal, -steuer, gewinn: false,
                        "§ 4 Abs. 4a und § 12 Nr. 3 EStG; Umsatzsteuer auf Nutzungsentnahme"),
                }));
        }

        return ereignisse;
    }

    /// <summary>
    /// A blocking result is a single event holding one Unclassified component of zero with the
    /// error as its basis. It is marked Sperrend and carries the hint AnlageSteuerdatenUngeklaert.
    /// </summary>
    private static IReadOnlyList<EuerTaxEvent> Sperre(Anlagegut a, DateTime datum, string fehler)
        => new[] { Ereignis(a, datum, a.Bezeichnung + ": " + fehler,
            new[] { Komponente(EuerFieldKey.Unclassified, 0m, gewinn: false, fehler) }, sperrend: true) };

    /// <summary>
    /// QuelleId falls back to 0 when the asset has no source document, while SteuerangabenBelegId
    /// stays null. Events that are not blocking get the status Warnung and no hints.
    /// </summary>
    private static EuerTaxEvent Ereignis(Anlagegut a, DateTime datum, string text,
        IReadOnlyList<EuerTaxComponent> komponenten, bool sperrend = false)
        => new()
        {
            Quelle = EuerVorgangQuelle.Beleg,
            QuelleId = a.QuellBelegId ?? 0,
            SteuerangabenBelegId = a.QuellBelegId,
            Text = text,
            TaxCashFlowDate = datum,
            Herkunft = ZeitachsenHerkunft.Berechnung,
            Periode = EuerPeriode.AusStichtag(datum, 1),
            IstUnbar = true,
            Zahlbetrag = 0m,
            AnlageSteuerdatenJson = a.AnlageSteuerdatenJson,
            Komponenten = komponenten,
            Pruefstatus = sperrend ? EuerPruefstatus.Sperrend : EuerPruefstatus.Warnung,
            Hinweise = sperrend ? new[] { EuerHinweisGrund.AnlageSteuerdatenUngeklaert } : Array.Empty<EuerHinweisGrund>(),
        };

    private static EuerTaxComponent Komponente(EuerFieldKey feld, decimal betrag, bool gewinn, string grund)
        => new() { Feld = feld, Betrag = betrag, Gewinnwirksam = gewinn, Grundlage = grund };
}
