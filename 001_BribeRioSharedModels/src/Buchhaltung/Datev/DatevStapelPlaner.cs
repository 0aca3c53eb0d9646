/*
 * Turns a batch input of receipts into a DATEV booking plan. Plane checks the batch header, plans
 * each receipt in a fixed order, then cross-checks Belegfeld 1 collisions and counts rows.
 * PlaneBeleg decides each receipt's status in a set order: earlier exports first, then the mirror,
 * cancelled, archived and approval rules. Otherwise BildeTeile builds booking parts by one of
 * three ways: line assignments, item lines grouped by account, or the header account. Each part is
 * checked and becomes one DatevBuchung. Every blocking notice for a receipt goes through the local
 * Sperre helper, which BildeTeile, PruefeSumme and KopfKonto receive as a delegate, so all checks
 * write into one deduplicated list.
 */
using System.Globalization;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Hinweise;
using BribeRio.SharedModels.Kontierung;

namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Die einzige Stelle, die aus Belegen DATEV-Buchungen macht.
///
/// Reine Funktion: keine E/A, kein UI, kein Supabase, kein Export-Objekt. Gleiche
/// Eingabe -> gleiches Ergebnis. Alles Wirtschaftliche in Regeln, nichts im Layout:
/// der Leitstapel prueft genau dieses Ergebnis, der Export formatiert
/// genau dieses Ergebnis.
/// </summary>
public static class DatevStapelPlaner
{
    /// <summary>
    /// Regelversion je Buchung: jede Aenderung am Planer an dieser
    /// Stelle ausweisen.
    /// </summary>
    public const int RegelVersion = 1;

    /// <summary>DATEV ASCII-Erweiterung: hoechstens 99.999 Datensaetze je Stapel.</summary>
    public const int MaxZeilen = 99999;

    /// <summary>Summentoleranz Aufteilungen gegen Belegbrutto (<c>Arithmetic.allowOneCent</c>).</summary>
    public static readonly decimal SummenToleranz = 0.01m;

    /// <summary>EXTF-Umsatzfeld: hoechstens zehn Ziffern vor dem Komma.</summary>
    public static readonly decimal MaxUmsatz = 9_999_999_999.99m;

    /// <summary>
    /// Invariant culture keeps notice values independent of the machine locale; 1234.5 formatted by
    /// Zahl is always "1234.50".
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---------------------------------------------------------------------
    // Der Plan
    // ---------------------------------------------------------------------

    public static DatevStapelPlan Plane(DatevStapelEingabe eingabe)
    {
        ArgumentNullException.ThrowIfNull(eingabe);
        // The header notices returned here seed the list that the row-count checks below append
        // to.
        var hinweise = PruefeKopf(eingabe);

        // Deterministische Reihenfolge: Belegdatum aufsteigend, dann
        // BelegNr, dann -Id, unabhaengig von der Ladereihenfolge.
        var ergebnisse = eingabe.Belege
            .Where(q => q?.Beleg is not null)
            .OrderBy(q => q.Beleg.Rechnungsdatum.Date)
            .ThenBy(q => q.Beleg.BelegNr)
            .ThenBy(q => q.Beleg.Id)
            .Select(q => PlaneBeleg(q, eingabe))
            .ToList();

        // Gleiches Belegfeld 1 aus unterschiedlichen Rechnungsnummern
        // sperrt die betroffenen Belege.
        ergebnisse = PruefeBelegfeldKollisionen(ergebnisse);

        // Only accepted receipts count. Blocked, excluded or already exported receipts add no
        // rows. For example, accepted receipts with 2, 1 and 3 bookings give 6 rows.
        int zeilen = ergebnisse.Where(b => b.Status == DatevBelegStatus.Uebernommen)
                               .Sum(b => b.Buchungen.Count);
        // The limit is checked after the collision pass, because that pass can still demote
        // accepted receipts to blocked and remove their rows from this count.
        if (zeilen > MaxZeilen)
        {
            hinweise.Add(DatevHinweis.Kopf(
                "datev_zu_viele_zeilen", true, zeilen.ToString(Inv), MaxZeilen.ToString(Inv)));
        }
        // Zero rows arises with no input receipts, with every receipt held back, or with all parts
        // rounding to 0.00.
        if (zeilen == 0)
        {
            hinweise.Add(DatevHinweis.Kopf("datev_keine_buchungen", false));
        }

        // The header is passed through unchanged; the plan carries the ordered per-receipt results
        // and the batch-level notices.
        return new DatevStapelPlan(eingabe.Kopf, ergebnisse, hinweise);
    }

    // ---------------------------------------------------------------------
    // Stapelkopf
    // ---------------------------------------------------------------------

    private static List<Pruefhinweis> PruefeKopf(DatevStapelEingabe e)
    {
        var hinweise = new List<Pruefhinweis>();
        var k = e.Kopf;

        // Only Offen and Widerspruch add a notice here. Any other state adds none, but PlaneBeleg
        // still builds no bookings unless the state is Bestaetigt.
        switch (e.KontenrahmenZustand)
        {
            case DatevKontenrahmenZustand.Offen:
                hinweise.Add(DatevHinweis.Kopf("datev_kontenrahmen_offen", true));
                break;
            case DatevKontenrahmenZustand.Widerspruch:
                hinweise.Add(DatevHinweis.Kopf("datev_kontenrahmen_widerspruch", true));
                break;
        }

        // Dates are compared without their time, so Von and Bis on the same day at different times
        // pass.
        if (k.Von.Date > k.Bis.Date)
        {
            hinweise.Add(DatevHinweis.Kopf("datev_zeitraum_umgekehrt", true, Datum(k.Von), Datum(k.Bis)));
        }
        else
        {
            // This only runs for an ordered range. Both ends must map to the same fiscal-year
            // start. A reversed range skips this, so it gets only the reversal notice.
            DateTime startVon = k.WirtschaftsjahresbeginnFuer(k.Von);
            DateTime startBis = k.WirtschaftsjahresbeginnFuer(k.Bis);
            if (startVon != startBis)
            {
                hinweise.Add(DatevHinweis.Kopf(
                    "datev_zeitraum_ueber_wj", true, Datum(startVon), Datum(startBis)));
            }
        }

        // A null value counts as empty. Surrounding spaces are trimmed, but the comparison is
        // ordinal: " EUR " passes while "eur" is flagged.
        if (!string.Equals((k.Waehrung ?? "").Trim(), "EUR", StringComparison.Ordinal))
        {
            hinweise.Add(DatevHinweis.Kopf("datev_waehrung_nicht_eur", true, k.Waehrung ?? ""));
        }
        if (!e.JournalBereit)
        {
            hinweise.Add(DatevHinweis.Kopf("datev_journal_fehlt", true));
        }
        // Without a supplied catalog there is no catalog-year comparison at all.
        if (e.Konten is { } katalog && katalog.KatalogJahr != katalog.GewuenschtesJahr)
        {
            hinweise.Add(DatevHinweis.Kopf(
                "datev_katalogjahr", false, katalog.GewuenschtesJahr.ToString(Inv), katalog.KatalogJahr.ToString(Inv)));
        }
        // Lengths up to 4 pass silently; a length of 5 adds a notice carrying "5".
        if (k.Sachkontonummernlaenge > 4)
        {
            hinweise.Add(DatevHinweis.Kopf(
                "datev_sachkontenlaenge", false, k.Sachkontonummernlaenge.ToString(Inv)));
        }
        return hinweise;
    }

    // ---------------------------------------------------------------------
    // Beleg
    // ---------------------------------------------------------------------

    private static DatevBelegErgebnis PlaneBeleg(DatevBelegQuelle quelle, DatevStapelEingabe e)
    {
        BelegModel b = quelle.Beleg;
        string anzeige = Anzeige(b);
        // The fingerprint is computed before any decision, so every result carries it, held-back
        // ones included. A later run compares it against the stored one below.
        string fingerabdruck = DatevBelegFingerabdruck.Bilde(b, quelle.Positionen, quelle.Kontierungen);

        // Nach-Export-Aenderung ist per Definition die bestehende Vorentscheidung:
        // sie gewinnt gegen jede Regel, auch wenn der Beleg heute anders aussaehe.
        if (e.BereitsExportiert.TryGetValue(b.Id, out var frueher))
        {
            // The earlier batch date and id become notice values; the date uses yyyy-MM-dd, for
            // example "2024-03-01".
            string wann = Datum(frueher.StapelErstelltAmUtc);
            string stapel = frueher.StapelId.ToString(Inv);

            // Ein Beleg, der inzwischen Spiegelbeleg, storniert oder nicht exportierbar
            // ist, tauscht nicht still die Fassung in einem schon gelaufenen Stapel aus:
            // die Politik beantwortet das wie jede andere Aenderung.
            if (IstSpiegelbeleg(b) || b.IstStorniert || IstNieExportierbar(b.FreigabeStatus)
                || !string.Equals(frueher.Fingerabdruck, fingerabdruck, StringComparison.OrdinalIgnoreCase))
            {
                // The receipt has changed after export: it gets no bookings but keeps the earlier
                // batch id. The fingerprint comparison ignores case.
                return Ergebnis(DatevBelegStatus.NachExportGeaendert,
                    [], [DatevHinweis.Zurueckgehalten("datev_nach_export_geaendert", b.Id, anzeige, stapel, wann)],
                    stapel: frueher.StapelId);
            }
            // An unchanged, already exported receipt yields only an info notice and no bookings,
            // so it is never booked twice.
            return Ergebnis(DatevBelegStatus.BereitsExportiert,
                [], [DatevHinweis.Info("datev_bereits_exportiert", b.Id, anzeige, stapel, wann)],
                stapel: frueher.StapelId);
        }

        // The first matching rule decides the single notice. A cancelled mirror receipt reports
        // only datev_spiegelbeleg, and archived is checked only after cancellation.
        if (IstSpiegelbeleg(b))
        {
            return Ergebnis(DatevBelegStatus.Zurueckgehalten,
                [], [DatevHinweis.Zurueckgehalten("datev_spiegelbeleg", b.Id, anzeige)]);
        }
        if (b.IstStorniert)
        {
            return Ergebnis(DatevBelegStatus.Zurueckgehalten,
                [], [DatevHinweis.Zurueckgehalten("datev_storniert", b.Id, anzeige)]);
        }
        if (b.Archiviert)
        {
            // Archivierte Belege werden zurueckgehalten.
            return Ergebnis(DatevBelegStatus.Zurueckgehalten,
                [], [DatevHinweis.Zurueckgehalten("datev_archiviert", b.Id, anzeige)]);
        }
        // Approval for new receipts depends on the workflow setting. IstNieExportierbar is
        // consulted only for receipts that were already exported.
        if (!DatevFreigabeRegel.IstExportierbar(b.FreigabeStatus, e.Workflow))
        {
            return Ergebnis(DatevBelegStatus.Zurueckgehalten,
                [],
                [DatevHinweis.Zurueckgehalten(
                    "datev_freigabe_offen", b.Id, anzeige, b.FreigabeStatus.ToString())]);
        }

        // Belegfeld 1 = Rechnungsnummer, ersatzweise die Belegnummer.
        var hinweise = new List<Pruefhinweis>();
        // A trimmed external invoice number wins. Otherwise the receipt number is used in
        // invariant form, for example 1042 becomes "1042".
        string original = string.IsNullOrWhiteSpace(b.ExterneRechnungsNr)
            ? b.BelegNr.ToString(Inv)
            : b.ExterneRechnungsNr.Trim();
        // The length checks apply to the formed value. The original is kept alongside it for
        // display and for the collision check across receipts.
        string belegfeld = DatevBelegfeld.Bilde(original);
        if (belegfeld.Length == 0)
        {
            Sperre("datev_belegfeld_leer", "Rechnungsnummer", original);
        }
        else if (belegfeld.Length > 36)
        {
            Sperre("datev_belegfeld_zu_lang", "Rechnungsnummer", original, belegfeld.Length.ToString(Inv));
        }

        // Only income maps to Haben and only expense to Soll. Any other type, or null, yields no
        // side and blocks the receipt.
        DatevSollHaben? seite = b.Belegtyp switch
        {
            Belegtyp.Einnahme => DatevSollHaben.Haben,
            Belegtyp.Ausgabe => DatevSollHaben.Soll,
            _ => null,
        };
        if (seite is null)
        {
            Sperre("datev_belegtyp", "Belegtyp", b.Belegtyp?.ToString() ?? "");
        }
        // Sperre only records a notice, so planning continues and later problems of the same
        // receipt are still collected.
        if (b.Brutto == 0m)
        {
            Sperre("datev_betrag_null", "Bruttobetrag");
        }
        // A zero net skips this check. With net 100.00, VAT 19.00 and gross 119.02, the gap of
        // 0.02 exceeds the 0.01 tolerance and blocks.
        if (b.Netto != 0m && Math.Abs(b.Netto + b.Ust - b.Brutto) > SummenToleranz)
        {
            Sperre("datev_beleg_unstimmig", "Bruttobetrag",
                Zahl(b.Netto), Zahl(b.Ust), Zahl(b.Brutto));
        }

        // Ohne bestaetigten Kontenrahmen entstehen keine Buchungen.
        var (teile, weg) = e.KontenrahmenZustand == DatevKontenrahmenZustand.Bestaetigt
            ? BildeTeile(quelle, e, Sperre)
            : (new List<Teil>(), DatevBuchungsweg.Keiner);

        // A null partner name concatenates as empty, leaving only the leading space plus the
        // original number before DatevText shapes the text.
        string buchungstext = DatevText.Buchungstext(b.ZahlungsempfaengerName + " " + original);
        // Without a representability predicate the character check is skipped.
        if (e.IstDarstellbar is not null && !e.IstDarstellbar(buchungstext))
        {
            Sperre("datev_zeichen", "Lieferant", buchungstext);
        }

        var buchungen = new List<DatevBuchung>();
        // The same configured account length is used to check both the account and the contra
        // account of every part.
        byte laenge = e.Kopf.Sachkontonummernlaenge;
        foreach (Teil teil in teile)
        {
            // The part's gross is rounded to cents away from zero: 10.005 becomes 10.01 and
            // -10.005 becomes -10.01.
            decimal netto = Math.Round(teil.Brutto, 2, MidpointRounding.AwayFromZero);
            // A part rounding to 0.00, for example 0.004, is dropped without any notice.
            if (netto == 0m)
            {
                continue; // keine Datensaetze mit 0,00
            }
            // An oversized amount blocks the receipt, but the booking is still added so the plan
            // shows it.
            if (Math.Abs(netto) > MaxUmsatz)
            {
                Sperre("datev_betrag_zu_gross", "Bruttobetrag", Zahl(netto));
            }

            // The account is checked even when empty; the resulting Nummer is what the booking
            // carries.
            DatevKontoBefund sachkonto = DatevKontoPruefung.Pruefe(teil.Konto, laenge, e.Konten);
            // Only the first matching case reports, so a missing account never also reports as
            // invalid.
            if (string.IsNullOrWhiteSpace(teil.Konto))
            {
                Sperre("datev_konto_fehlt", teil.KontoFeld);
            }
            else if (sachkonto.Art != DatevKontoArt.Sachkonto || sachkonto.Fehler == "ungueltig")
            {
                Sperre("datev_konto_ungueltig", teil.KontoFeld, teil.Konto.Trim(), laenge.ToString(Inv));
            }
            else if (sachkonto.Fehler == "unbekannt")
            {
                Sperre("datev_konto_unbekannt", teil.KontoFeld, sachkonto.Nummer,
                    (e.Konten?.KatalogJahr ?? 0).ToString(Inv));
            }
            else if (sachkonto.Fehler == "sammelkonto")
            {
                Sperre("datev_konto_sammelkonto", teil.KontoFeld, sachkonto.Nummer);
            }
            else if (b.Belegtyp == Belegtyp.Ausgabe && sachkonto.Info is { IstKeinAufwand: true } info)
            {
                Sperre("datev_konto_kein_aufwand", teil.KontoFeld, sachkonto.Nummer, info.Bezeichnung);
            }

            // Das Gegenkonto ist eigene Information: ohne ein gewaehltes
            // Gegenkonto gibt es keine Buchung, auch bei bestaetigtem Sachkonto nicht.
            DatevKontoBefund gegen = DatevKontoPruefung.Pruefe(teil.Gegenkonto, laenge, e.Konten);
            // Unlike the account check, the contra check does not test the account kind, only the
            // Fehler values.
            if (string.IsNullOrWhiteSpace(teil.Gegenkonto))
            {
                Sperre("datev_gegenkonto_fehlt", teil.GegenkontoFeld);
            }
            else if (gegen.Fehler == "ungueltig")
            {
                Sperre("datev_gegenkonto_ungueltig", teil.GegenkontoFeld, teil.Gegenkonto.Trim(),
                    laenge.ToString(Inv));
            }
            else if (gegen.Fehler == "unbekannt")
            {
                Sperre("datev_gegenkonto_unbekannt", teil.GegenkontoFeld, gegen.Nummer,
                    (e.Konten?.KatalogJahr ?? 0).ToString(Inv));
            }
            else if (gegen.Fehler == "sammelkonto")
            {
                Sperre("datev_gegenkonto_sammelkonto", teil.GegenkontoFeld, gegen.Nummer);
            }

            // Both sides equal, for example 4400 against 4400, blocks. Empty numbers are excluded
            // so two missing accounts do not also report this.
            if (sachkonto.Nummer.Length > 0 && sachkonto.Nummer == gegen.Nummer)
            {
                Sperre("datev_konto_gleich_gegenkonto", teil.GegenkontoFeld, sachkonto.Nummer);
            }

            // A null key counts as empty, and an empty key is allowed at this point.
            string bu = (teil.Bu ?? "").Trim();
            if (bu.Length > 0 && !DatevText.BuGueltig(bu))
            {
                Sperre("datev_bu_ungueltig", teil.BuFeld, bu);
            }
            // The automatic-account and tax-key rules need catalog info. Without a catalog none of
            // these four checks applies.
            if (e.Konten is not null && sachkonto.Info is { } konto)
            {
                if (konto.IstAutomatik && bu.Length > 0)
                {
                    Sperre("datev_bu_automatikkonto", teil.BuFeld, sachkonto.Nummer, bu);
                }
                else if (konto.IstAutomatik && konto.ErwarteterRechnungssatz is { } erwartet
                         && !SatzPasst(teil, erwartet))
                {
                    Sperre("datev_automatik_steuersatz", teil.BuFeld, sachkonto.Nummer,
                        Prozent(erwartet), Prozent(Satz(teil)));
                }
                else if (!konto.IstAutomatik && teil.HatSteuer && bu.Length == 0)
                {
                    Sperre("datev_bu_fehlt", teil.BuFeld, sachkonto.Nummer);
                }
                else if (!konto.IstAutomatik && bu.Length == 0 && b.IstInnergemeinschaftlich == true)
                {
                    // Innergemeinschaftliche Fälle: Konto erwartet Schlüssel
                    Sperre("datev_steuerfall", teil.BuFeld, sachkonto.Nummer);
                }
            }

            // DATEV-Option (Teilprojekt D): Kostenstellen werden nur uebertragen,
            // wenn die Option aktiv ist; sonst bleibt das Feld leer.
            string kost1 = e.KostenstellenUebertragen ? (teil.Kost1 ?? "").Trim() : "";
            // Both cost centers are validated separately and reported under the same field. If
            // both hold the same invalid value, it is reported once through Sperre's
            // deduplication.
            string kost2 = e.KostenstellenUebertragen ? (teil.Kost2 ?? "").Trim() : "";
            if (kost1.Length > 0 && !DatevText.KostenstelleGueltig(kost1))
            {
                Sperre("datev_kostenstelle", teil.KostFeld, kost1);
            }
            if (kost2.Length > 0 && !DatevText.KostenstelleGueltig(kost2))
            {
                Sperre("datev_kostenstelle", teil.KostFeld, kost2);
            }

            // If no side was found the receipt is already blocked, and the default side only fills
            // the booking.
            DatevSollHaben vorzeichenSeite = seite.GetValueOrDefault();
            // A negative amount flips the side: an expense of -20.00 is booked as 20.00 on Haben
            // instead of Soll.
            if (netto < 0)
            {
                // Negativer Betrag: die Seite dreht sich um
                vorzeichenSeite = vorzeichenSeite == DatevSollHaben.Soll
                    ? DatevSollHaben.Haben : DatevSollHaben.Soll;
            }

            // The amount is stored unsigned because the side carries the sign. The date loses its
            // time part.
            buchungen.Add(new DatevBuchung(
                b.Id, Math.Abs(netto), vorzeichenSeite,
                sachkonto.Nummer, gegen.Nummer, bu, b.Rechnungsdatum.Date,
                belegfeld, buchungstext, kost1, kost2)
            {
                BelegfeldOriginal = original,
                BelegAnzeige = anzeige,
            });
        }

        // Blocking is derived after all parts are processed, from any collected notice that blocks
        // saving.
        bool sperre = hinweise.Any(h => h.SperrtSpeichern);
        // Exclusion wins over blocking. The bookings and notices stay in the result, with the
        // exclusion info placed first.
        if (e.Ausgenommen.Contains(b.Id))
        {
            // Ausnahme-Entscheidung 1: der Hinweis bleibt als Begruendung nachvollziehbar.
            hinweise.Insert(0, DatevHinweis.Info("datev_ausgenommen", b.Id, anzeige));
            return Ergebnis(DatevBelegStatus.Ausgenommen, buchungen, hinweise, belegfeld, original, weg: weg);
        }
        // A receipt is accepted only when no collected notice blocks saving.
        return Ergebnis(
            sperre ? DatevBelegStatus.Gesperrt : DatevBelegStatus.Uebernommen,
            buchungen, hinweise, belegfeld, original, weg: weg);

        // Lokaler Sperr-Helfer: gleicher Hinweis mit gleichen Werten nur einmal.
        void Sperre(string code, string feld, params string[] werte)
        {
            // Only code and values are compared, not the field. Two parts that both lack an
            // account report datev_konto_fehlt once.
            if (!hinweise.Any(h => h.Code == code && h.Vergleich.Select(v => v.Wert).SequenceEqual(werte)))
            {
                hinweise.Add(DatevHinweis.Sperre(code, b.Id, anzeige, feld, werte));
            }
        }

        // Early returns use the defaults: no Belegfeld, no batch id, and booking way Keiner.
        DatevBelegErgebnis Ergebnis(
            DatevBelegStatus status, IReadOnlyList<DatevBuchung> liste, IReadOnlyList<Pruefhinweis> hinweisListe,
            string belegfeld1 = "", string belegfeldOriginal = "", int? stapel = null,
            DatevBuchungsweg weg = DatevBuchungsweg.Keiner) =>
            new DatevBelegErgebnis(b.Id, anzeige, status, liste, hinweisListe, fingerabdruck, b.Brutto, b.Rechnungsdatum.Date)
            {
                StapelId = stapel,
                Belegfeld1 = belegfeld1,
                BelegfeldOriginal = belegfeldOriginal,
                Weg = weg,
            };
    }

    private static (List<Teil> Teile, DatevBuchungsweg Weg) BildeTeile(
        DatevBelegQuelle quelle, DatevStapelEingabe e, Action<string, string, string[]> sperre)
    {
        BelegModel b = quelle.Beleg;
        var teile = new List<Teil>();
        // A receipt is taxable if its VAT amount is non-zero or its rate is positive; a missing
        // rate counts as 0.
        bool steuerpflichtig = b.Ust != 0m || (b.SteuersatzProzent ?? 0m) > 0m;

        // Unbestaetigte Kontierungszeilen aus maschineller Quelle sperren den Beleg.
        IReadOnlyList<LineKontierung> kontierungen = quelle.Kontierungen ?? [];
        // The line-assignment way is taken when any line names an account or has an amount.
        // All-blank lines fall through to the item way.
        if (kontierungen.Any(k => !string.IsNullOrWhiteSpace(k.Sachkonto) || k.Brutto != 0m))
        {
            // A single unconfirmed line from a non-human source is enough to block.
            if (kontierungen.Any(k => !k.IstBestaetigt && !IstMenschlicheQuelle(k.Quelle)))
            {
                sperre("datev_kontierung_unbestaetigt", "Kontierung", []);
            }
            bool ohneBetraege = kontierungen.All(k => k.Brutto == 0m);
            int mitBetrag = (quelle.Positionen ?? []).Count(p => p.Brutto != 0m);
            // One amount-less line, with at most one item line carrying an amount, takes the whole
            // receipt. Two amount-less lines cannot be split and block instead.
            bool einzig = ohneBetraege && kontierungen.Count == 1 && mitBetrag <= 1;
            if (ohneBetraege && !einzig)
            {
                sperre("datev_aufteilung_betraege", "Kontierung", [kontierungen.Count.ToString(Inv)]);
            }

            // Sorting by Position, then Id, keeps the order of parts and bookings stable
            // regardless of load order.
            foreach (LineKontierung k in
                     kontierungen.OrderBy(kk => kk.Position).ThenBy(kk => kk.Id))
            {
                int? lid = k.EntryLineId;
                // The linked item line is looked up only to fall back to its cost center.
                BelegEntryLine? posLine = lid is { } i ? quelle.Positionen?.FirstOrDefault(p => p.Id == i) : null;
                // In the single-line case, the part takes the whole receipt's gross, VAT and
                // taxability instead of the line's own zero amounts.
                decimal teilBrutto = einzig ? b.Brutto : k.Brutto;
                decimal teilUst = einzig ? b.Ust : k.Ust;
                bool hatSteuer = einzig ? steuerpflichtig : k.Ust != 0m;
                // The contra account falls back from line to receipt. Cost center 1 falls back
                // from line to item line to receipt; cost center 2 comes only from the line.
                teile.Add(new Teil(
                    teilBrutto,
                    teilUst,
                    Leer(k.Sachkonto),
                    Leer(k.Gegenkonto) ?? Leer(b.Gegenkonto),
                    Leer(k.Steuerschluessel),
                    hatSteuer,
                    Leer(k.Kostenstelle1) ?? Leer(posLine?.Kostenstelle) ?? Leer(b.Kostenstelle1),
                    Leer(k.Kostenstelle2))
                {
                    KontoFeld = "Kontierung",
                    GegenkontoFeld = Leer(k.Gegenkonto) is null ? "Gegenkonto" : "Kontierung",
                    KostFeld = "Kontierung",
                    BuFeld = "Kontierung",
                });
            }

            // The sum check uses the unrounded part amounts. Parts of 50.00 and 69.00 against a
            // gross of 119.01 differ by 0.01 and pass.
            PruefeSumme(teile, b.Brutto, sperre);
            return (teile, DatevBuchungsweg.Zeilenkontierung);
        }

        // Item lines with zero gross take part in neither grouping nor the category test.
        var positionen = (quelle.Positionen ?? [])
            .Where(p => p.Brutto != 0m).ToList();
        // The item way needs at least one categorised item line; otherwise the whole receipt goes
        // to the header account.
        if (positionen.Any(p => !string.IsNullOrWhiteSpace(p.Kategorie)))
        {
            string? kopfKonto = null;
            // The header account is resolved at most once, so its category notice appears once
            // however many uncategorised lines there are.
            bool kopfVersucht = false;
            // Positionen werden je Konto, Steuersatz und Kostenstelle zusammengefasst.
            var sammlung = new Dictionary<(string Konto, decimal Satz, string Kost),
                (decimal Brutto, decimal Ust, bool Steuerpflicht, bool KategorieNote, bool KostNote)>();
            foreach (BelegEntryLine p in positionen)
            {
                string? konto;
                if (!string.IsNullOrWhiteSpace(p.Kategorie))
                {
                    // An unresolved category blocks the receipt and groups its amounts under a
                    // null account, which later reports as a missing account.
                    konto = e.KategorieAufloesen(p.Kategorie.Trim())?.Konto;
                    if (konto is null)
                    {
                        sperre("datev_kategorie", "Positionen", [p.Kategorie.Trim()]);
                    }
                }
                else
                {
                    if (!kopfVersucht)
                    {
                        kopfKonto = KopfKonto(b, e, sperre);
                        kopfVersucht = true;
                    }
                    konto = kopfKonto;
                }
                // Lines with the same account, VAT rate and cost center are summed. For example,
                // two 19 % lines on 4930 without a cost center become one part.
                var schluessel = (konto, p.UstProzent, Leer(p.Kostenstelle) ?? Leer(b.Kostenstelle1));
                // A missing key yields the default tuple of zeros and false, so the first line
                // adds onto zero.
                sammlung.TryGetValue(schluessel, out var alt);
                sammlung[schluessel] = (alt.Brutto + p.Brutto, alt.Ust + p.Ust,
                    alt.Steuerpflicht || p.Ust != 0m || p.UstProzent != 0m,
                    alt.KategorieNote || !string.IsNullOrWhiteSpace(p.Kategorie),
                    alt.KostNote || !string.IsNullOrWhiteSpace(p.Kostenstelle));
            }
            // Parts follow the dictionary's enumeration order of the grouped keys.
            foreach (KeyValuePair<(string Konto, decimal Satz, string Kost),
                (decimal Brutto, decimal Ust, bool Steuerpflicht, bool KategorieNote, bool KostNote)> z in sammlung)
            {
                (string konto, _, string kost) = z.Key;
                (decimal brutto, decimal ust, bool steuerpflicht, bool kategorieNote, bool kostNote) = z.Value;
                // Grouped parts carry no tax key. The field names show whether account and cost
                // center came from item lines or from the header.
                teile.Add(new Teil(brutto, ust, konto, Leer(b.Gegenkonto),
                    null, steuerpflicht, kost, null)
                {
                    KontoFeld = kategorieNote ? "Positionen" : "Sachkonto",
                    KostFeld = kostNote ? "Positionen" : "Kostenstelle",
                });
            }
            // The total is checked against the receipt's gross, including any lines whose category
            // failed to resolve.
            PruefeSumme(teile, b.Brutto, sperre);
            return (teile, DatevBuchungsweg.Positionen);
        }

        // Ohne Kontierung und Kategorien: ein Teil ueber den ganzen Beleg auf das Kopfkonto.
        teile.Add(new Teil(
            b.Brutto, b.Ust, KopfKonto(b, e, sperre), Leer(b.Gegenkonto), null,
            steuerpflichtig, Leer(b.Kostenstelle1), null));
        // The header account may be null here, which then blocks as a missing account during
        // planning.
        return (teile, DatevBuchungsweg.Kopf);
    }

    /// <summary>
    /// L-12: Steuersatz = Steuerbetrag zu Nettobetrag, Netto = Brutto minus Steuer.
    /// </summary>
    private static decimal Satz(Teil teil)
    {
        // VAT relative to net: gross 119 with VAT 19 gives 19.00, and the absolute values make
        // -119 with -19 the same. A zero net returns 0.
        decimal netto = Math.Abs(teil.Brutto) - Math.Abs(teil.Ust);
        return netto == 0m ? 0m : Math.Round(Math.Abs(teil.Ust) / netto * 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Der Steuerbetrag passt zum erwarteten Satz, mit einer Toleranz von
    /// 5 Cent plus 0,2 % des Bruttobetrags.
    /// </summary>
    private static bool SatzPasst(Teil teil, decimal satz)
    {
        // For gross 119 at 19 %, the expected VAT is 119 × 19 / 119 = 19.00. The tolerance is 0.05
        // + 0.238 = 0.288, so VAT up to about 19.29 still fits.
        decimal brutto = Math.Abs(teil.Brutto);
        decimal erwartet = brutto * satz / (100m + satz);
        return Math.Abs(Math.Abs(teil.Ust) - erwartet) <= 0.05m + brutto * 0.002m;
    }

    /// <summary>
    /// These states make an already exported receipt count as changed, whatever its fingerprint
    /// says.
    /// </summary>
    private static bool IstNieExportierbar(FreigabeStatus status) =>
        status is FreigabeStatus.Unbekannt or FreigabeStatus.Entwurf
              or FreigabeStatus.StrukturellUnvollstaendig or FreigabeStatus.Abgelehnt;

    /// <summary>
    /// Trailing zeros are dropped: 19 gives "19" and 7.5 gives "7.5".
    /// </summary>
    private static string Prozent(decimal satz) => satz.ToString("0.##", Inv);

    /// <summary>Aufgeteilte Buchungen summieren im Tolerenzrahmen den Bruttobetrag.</summary>
    private static void PruefeSumme(List<Teil> teile, decimal brutto, Action<string, string, string[]> sperre)
    {
        // The parts are summed before rounding and compared with the 0.01 tolerance.
        decimal summe = teile.Sum(t => t.Brutto);
        if (Math.Abs(summe - brutto) > SummenToleranz)
        {
            sperre("datev_aufteilung_summe", "Bruttobetrag", [Zahl(summe), Zahl(brutto)]);
        }
    }

    /// <summary>
    /// Belege, deren Belegfeld 1 gleich ist, deren urspruengliche
    /// Rechnungsnummern aber abweichen, werden wechselseitig gesperrt.
    /// </summary>
    private static List<DatevBelegErgebnis> PruefeBelegfeldKollisionen(List<DatevBelegErgebnis> ergebnisse)
    {
        // Only accepted or blocked receipts with a non-empty Belegfeld take part. Receipts with
        // originals A, A and B sharing one field: both A receipts get [B], and B gets [A].
        Dictionary<int, List<string>> kandidaten = ergebnisse
            .Where(r => r.Status is DatevBelegStatus.Uebernommen or DatevBelegStatus.Gesperrt
                        && r.Belegfeld1.Length > 0)
            .GroupBy(r => r.Belegfeld1, StringComparer.Ordinal)
            .Where(g => g.Select(r => r.BelegfeldOriginal).Distinct(StringComparer.Ordinal).Count() > 1)
            .SelectMany(g => g.Select(r => (
                Beleg: r,
                Gegen: g.Where(x => !string.Equals(x.BelegfeldOriginal, r.BelegfeldOriginal, StringComparison.Ordinal))
                    .Select(x => x.BelegfeldOriginal).Distinct(StringComparer.Ordinal).ToList())))
            .Where(x => x.Gegen.Count > 0)
            .ToDictionary(x => x.Beleg.BelegId, x => x.Gegen);
        // With no collisions, the same list instance is returned unchanged.
        if (kandidaten.Count == 0)
        {
            return ergebnisse;
        }

        return ergebnisse.Select(r =>
        {
            // Receipts without a collision keep their result object as is.
            if (!kandidaten.TryGetValue(r.BelegId, out List<string>? gegen))
            {
                return r;
            }
            // The notices are copied into a new list and the result is replaced through a record
            // copy. An already blocked receipt gets one more notice.
            var hinweise = r.Hinweise.ToList();
            hinweise.Add(DatevHinweis.Sperre(
                "datev_belegfeld_kollision", r.BelegId, r.Anzeige,
                "Rechnungsnummer", r.Belegfeld1, string.Join(", ", gegen)));
            // The status turns to blocked even when the receipt was accepted before; its bookings
            // stay but are no longer counted as rows.
            return r with { Status = DatevBelegStatus.Gesperrt, Hinweise = hinweise };
        }).ToList();
    }

    // ---------------------------------------------------------------------
    // Spiegelbelege
    // ---------------------------------------------------------------------

    /// <summary>
    /// Spiegelbeleg: Einnahme oder Storno mit verknuepftem Dokument
    /// (<c>dokument_id</c>) oder verknuepfter Rechnung (<c>RechnungId</c>).
    /// </summary>
    public static bool IstSpiegelbeleg(BelegModel b) =>
        b.Belegtyp is Belegtyp.Einnahme or Belegtyp.Storno
        && (b.DokumentId.GetValueOrDefault() > 0 || b.RechnungId > 0);

    /// <summary>
    /// The comparison ignores case, so "benutzer" counts; a null source is not human.
    /// </summary>
    private static bool IstMenschlicheQuelle(string quelle) =>
        string.Equals(quelle, "Benutzer", StringComparison.OrdinalIgnoreCase)
        || string.Equals(quelle, "Migration", StringComparison.OrdinalIgnoreCase);

    // ---------------------------------------------------------------------
    // Hilfen
    // ---------------------------------------------------------------------

    /// <summary>Eine buchungsreife Zeile: Sachkonto + Gegenkonto + Steuerschluessel + Kostenstellen.</summary>
    private sealed record Teil(
        decimal Brutto, decimal Ust, string? Konto, string? Gegenkonto,
        string? Bu, bool HatSteuer, string? Kost1, string? Kost2)
    {
        /// <summary>
        /// These defaults name the fields for the header way. The other ways override them with
        /// their own source fields.
        /// </summary>
        public string KontoFeld { get; init; } = "Sachkonto";
        public string GegenkontoFeld { get; init; } = "Gegenkonto";
        public string KostFeld { get; init; } = "Kostenstelle";
        public string BuFeld { get; init; } = "Steuerschluessel";
    }

    private static string Anzeige(BelegModel b)
    {
        // A null partner counts as empty.
        string partner = (b.ZahlungsempfaengerName ?? "").Trim();
        string nr = b.BelegNr.ToString(Inv);
        // Receipt 42 with partner X shows as "42 · X"; without a partner it shows only "42".
        return partner.Length == 0 ? nr : $"{nr} · {partner}";
    }

    /// <summary>
    /// Blank or whitespace becomes null so ?? fallback chains skip it; other values are trimmed.
    /// </summary>
    private static string? Leer(string? wert) => string.IsNullOrWhiteSpace(wert) ? null : wert.Trim();

    /// <summary>
    /// Dates in notices always use the ISO form, for example "2024-03-01".
    /// </summary>
    private static string Datum(DateTime d) => d.ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Amounts in notices always have two decimals with a point, for example "-5.50".
    /// </summary>
    private static string Zahl(decimal d) => d.ToString("0.00", Inv);

    private static string? KopfKonto(BelegModel b, DatevStapelEingabe e, Action<string, string, string[]> sperre)
    {
        // An explicit header account wins over the category.
        if (!string.IsNullOrWhiteSpace(b.Sachkonto))
        {
            return b.Sachkonto.Trim();
        }
        // Without account and category there is no notice here; the missing-account check during
        // planning blocks instead.
        if (string.IsNullOrWhiteSpace(b.Kategorie))
        {
            return null;
        }
        DatevKategorieTreffer? treffer = e.KategorieAufloesen(b.Kategorie.Trim());
        // An unresolved category blocks the receipt and yields a null account.
        if (treffer is null)
        {
            sperre("datev_kategorie", "Kategorie", [b.Kategorie.Trim()]);
        }
        return treffer?.Konto;
    }
}
