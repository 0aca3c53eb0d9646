using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Die reine Auswertung der Zahlungs-Übersicht: Filtern, Sortieren, Seitenbildung,
    /// Kennzahlen und Gruppen arbeiten rein auf einer bereits geladenen Liste
    /// (<see cref="ZahlungseingangUebersichtItem"/>), ohne Datenbankzugriffe und ohne
    /// Seiteneffekte außerhalb der übergebenen Zeilen.
    /// <list type="bullet">
    ///   <item><description><b>Partner-Suche:</b> kundenbasierte Rechnungen matchen
    ///   zusätzlich gegen „Firmenname + Kundenname“
    ///   (<c>PartnerSuche</c>); der sichtbare Partner bleibt der Firmenname.</description></item>
    ///   <item><description><b>Betrag:</b> reiner Zahl-/Währungstext ⇒ exakter
    ///   Zahlungsbetrag (Vorzeichen egal, auch ganzzahlig).</description></item>
    ///   <item><description><b>Rest:</b> toleranter Klassifizierungsschnitt
    ///   (±0,005).</description></item>
    /// </list>
    /// </summary>
    public static class ZahlungUebersichtAuswertung
    {
        /// <summary>Quelle: Zahlung auf eine Ausgangsrechnung (DokumentId &gt; 0).</summary>
        public const string QuelleAusgang = "Ausgangsrechnung";

        /// <summary>Quelle: allgemeiner Beleg im Eingangsbuch (DokumentId leer/0).</summary>
        public const string QuelleEingang = "Eingangsbeleg";

        /// <summary>Fachlicher Status-Filter: Zahlungen, deren Beleg noch eine Restforderung hat.</summary>
        public const string StatusRest = "Rest";

        /// <summary>Fachlicher Status-Filter: Zahlungen, deren Beleg ausgeglichen ist.</summary>
        public const string StatusAusgeglichen = "Ausgeglichen";

        /// <summary>
        /// Toleranz für „ist der Beleg (noch) nicht ausgeglichen?“. Gemessen an der Restforderung
        /// (Brutto-Soll minus Korrektur minus Bezahlt). Halbe Cent und darunter sind
        /// Rundungsdifferenzen und gelten als ausgeglichen.
        /// </summary>
        public const decimal Toleranz = 0.005m;

        // ------------------------------------------------------------------
        // Zeilen-Helfer (Quelle / Status / Rest)
        // ------------------------------------------------------------------

        /// <summary>
        /// Setzt die aufbereiteten Anzeige-Felder einer Zeile:
        /// <list type="bullet">
        ///   <item><description><b>Offener Restbetrag =</b> (Brutto-Soll minus Korrektur, mindestens 0)
        ///   minus Summe der Zahlungen.</description></item>
        ///   <item><description><b>„Voll bezahlt"</b> (<see cref="ZahlungseingangUebersichtItem.IstVollBezahlt"/>),
        ///   wenn der Restbetrag höchstens <see cref="Toleranz"/> beträgt.</description></item>
        ///   <item><description><b>Status:</b> „Überzahlt“, „Bezahlt“, „Teilzahlung“ oder „Offen“.</description></item>
        /// </list>
        /// Ist <c>RechnungBrutto</c> NULL, bleibt der Restbetrag <c>null</c> und der Status leer.
        /// </summary>
        public static void SetzeStatus(ZahlungseingangUebersichtItem zeile)
        {
            if (zeile == null) return;
            if (!zeile.RechnungBrutto.HasValue)
            {
                zeile.OffenerBetrag   = null;
                zeile.IstVollBezahlt  = false;
                zeile.ZahlungsStatus  = string.Empty;
                return;
            }
            decimal brutto = zeile.RechnungBrutto.Value;
            // The correction is capped so it never pushes the target below 0 before payments are
            // subtracted. Example: Brutto 100, Korrektur 30, Bezahlt 50 gives max(0, 70) − 50 = 20
            // open. Korrektur 120 with Bezahlt 50 gives 0 − 50 = −50, which is overpaid.
            decimal offen = Math.Max(0m, brutto - zeile.KorrekturGesamt) - zeile.BezahltGesamt;
            zeile.OffenerBetrag  = offen;
            zeile.IstVollBezahlt = offen <= Toleranz;
            // The bands around zero are: −0,005 or less is overpaid, and anything above that up to
            // +0,005 counts as paid. Anything higher is partly paid once more than half a cent was
            // paid, otherwise it is open. Example: offen −0,004 gives „Bezahlt“, and offen 0,01
            // with BezahltGesamt 0 gives „Offen“.
            zeile.ZahlungsStatus = offen <= -Toleranz ? "Überzahlt"
                : offen <=  Toleranz ? "Bezahlt"
                : (zeile.BezahltGesamt > Toleranz ? "Teilzahlung" : "Offen");
        }

        /// <summary>
        /// Liest einen reinen Währungs-/Zahltext als Dezimalzahl — oder <c>null</c>, wenn der Text
        /// Buchstaben oder Sonstiges enthält (dann bleibt es beim Text-Match).
        /// </summary>
        public static decimal? SuchBetrag(string suchtext)
        {
            if (string.IsNullOrWhiteSpace(suchtext)) return null;

            string roh = suchtext.Trim()
                                 .Replace("€", string.Empty)
                                 .Replace(" ", string.Empty)
                                 .Replace("\u00A0", string.Empty);   // geschütztes Leerzeichen (de-DE)
            // Text longer than 18 characters after cleanup is never read as an amount.
            if (roh.Length == 0 || roh.Length > 18) return null;

            int ziffern = 0;
            for (int i = 0; i < roh.Length; i++)
            {
                char c = roh[i];
                if (c >= '0' && c <= '9') { ziffern++; continue; }
                if (c == ',' || c == '.') continue;
                // A sign is accepted only as the first character after trimming and after removing
                // „€“ and spaces. So „-12,50 €“ passes while „12-“ does not.
                if ((c == '-' || c == '+') && i == 0) continue;
                return null;
            }
            // Texts like „,“ or „-“ contain no digit and are therefore not an amount.
            if (ziffern == 0) return null;

            string norm;
            int komma = roh.LastIndexOf(',');
            if (komma >= 0)
            {
                // Dezimalkomma (de-DE); mehrere Kommas ⇒ kein Betrag
                if (roh.IndexOf(',') != komma) return null;
                // With a comma present, every point is a thousands separator: „1.234,5“ becomes
                // „1234.5“, which the invariant parse below reads.
                norm = roh.Replace(".", string.Empty).Replace(',', '.');
            }
            else
            {
                // 1 oder 2 Nachkommastellen per Punkt werden wie ein Dezimalpunkt gelesen,
                // alles andere als Tausenderpunkte.
                int punkt = roh.LastIndexOf('.');
                int nachkomma = punkt >= 0 ? roh.Length - punkt - 1 : 0;
                // Without a comma, exactly one point followed by one or two digits is a decimal
                // point: „12.5“ gives 12.5 and „12.50“ gives 12.50. Three digits or several points
                // mean thousands separators: „1.234“ gives 1234 and „1.234.567“ gives 1234567.
                norm = punkt >= 0 && roh.IndexOf('.') == punkt && (nachkomma == 1 || nachkomma == 2)
                    ? roh
                    : roh.Replace(".", string.Empty);
            }

            return decimal.TryParse(norm, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                                    CultureInfo.InvariantCulture, out var wert)
                ? wert
                : (decimal?)null;
        }

        // ------------------------------------------------------------------
        // Filtern
        // ------------------------------------------------------------------

        /// <summary>True, wenn mindestens ein Filterfeld (außer dem Zeitraum) befüllt ist.</summary>
        public static bool HatFilter(ZahlungUebersichtAbfrage abfrage)
        {
            // Von and Bis do not count as a filter here.
            if (abfrage == null) return false;

            return !string.IsNullOrWhiteSpace(abfrage.Suchtext)
                || !string.IsNullOrWhiteSpace(abfrage.Quelle)
                || !string.IsNullOrWhiteSpace(abfrage.Zahlungsart) || abfrage.OhneZahlungsart
                || abfrage.BankverbindungId.HasValue || abfrage.PaypalKontoId.HasValue || abfrage.OhneKonto
                || abfrage.UserId.HasValue
                || !string.IsNullOrWhiteSpace(abfrage.Status);
        }

        /// <summary>
        /// Prüft EINE Zeile gegen die gesetzten Kriterien (AND-Verknüpfung). Zeilen ohne
        /// <see cref="ZahlungseingangUebersichtItem.RechnungBrutto"/> passen bei gesetztem Status-Filter
        /// weder zu <see cref="StatusRest"/> noch zu <see cref="StatusAusgeglichen"/>.
        /// </summary>
        public static bool Passt(ZahlungseingangUebersichtItem zeile, ZahlungUebersichtAbfrage abfrage)
        {
            if (zeile == null) return false;
            // Without a query every row matches, while a null row never matches.
            if (abfrage == null) return true;

            // Only the date part is compared, so Bis includes the whole day regardless of the time
            // of day.
            if (abfrage.Von.HasValue && zeile.Zahlungsdatum.Date < abfrage.Von.Value.Date) return false;
            if (abfrage.Bis.HasValue && zeile.Zahlungsdatum.Date > abfrage.Bis.Value.Date) return false;

            // Only a DokumentId above 0 counts as an outgoing invoice, which is the same rule Baue
            // uses to fill Quelle.
            bool hatDokument = zeile.DokumentId.HasValue && zeile.DokumentId.GetValueOrDefault() > 0;
            // A Quelle value other than the two constants restricts nothing.
            if (string.Equals(abfrage.Quelle, QuelleAusgang, StringComparison.OrdinalIgnoreCase) && !hatDokument) return false;
            if (string.Equals(abfrage.Quelle, QuelleEingang, StringComparison.OrdinalIgnoreCase) && hatDokument) return false;

            // OhneZahlungsart takes precedence over a given Zahlungsart.
            if (abfrage.OhneZahlungsart)
            {
                if (!string.IsNullOrWhiteSpace(zeile.Zahlungsart)) return false;
            }
            else if (!string.IsNullOrWhiteSpace(abfrage.Zahlungsart))
            {
                if (!string.Equals((zeile.Zahlungsart ?? string.Empty).Trim(), abfrage.Zahlungsart.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            }

            if (abfrage.BankverbindungId.HasValue && zeile.FirmaBankverbindungId != abfrage.BankverbindungId) return false;
            if (abfrage.PaypalKontoId.HasValue && zeile.PaypalKontoId != abfrage.PaypalKontoId) return false;
            // All checks are AND-combined, so OhneKonto together with a bank or PayPal id matches
            // no row.
            if (abfrage.OhneKonto && (zeile.FirmaBankverbindungId.HasValue || zeile.PaypalKontoId.HasValue)) return false;

            if (abfrage.UserId.HasValue && zeile.ErfasstVonUserId != abfrage.UserId) return false;

            if (!string.IsNullOrWhiteSpace(abfrage.Status))
            {
                var restWert = Rest(zeile);
                if (!restWert.HasValue) return false;      // ohne Beleg-Soll: weder „Rest" noch „Ausgeglichen"
                // Overpaid rows, with a negative Rest, fall under „Ausgeglichen“. A Status value
                // other than the two constants excludes only rows without RechnungBrutto and keeps
                // all others.
                bool offen = restWert.Value > Toleranz;
                if (string.Equals(abfrage.Status, StatusRest, StringComparison.OrdinalIgnoreCase) && !offen) return false;
                if (string.Equals(abfrage.Status, StatusAusgeglichen, StringComparison.OrdinalIgnoreCase) && offen) return false;
            }

            if (!string.IsNullOrWhiteSpace(abfrage.Suchtext))
            {
                string such = abfrage.Suchtext.Trim();
                // PartnerSuche lets a search for the customer name find invoices whose visible
                // Partner is the company name.
                bool treffer = Enthaelt(zeile.Bemerkung, such)
                    || Enthaelt(zeile.Zahlungsart, such)
                    || Enthaelt(zeile.BelegNr, such)
                    || Enthaelt(zeile.Partner, such)
                    || Enthaelt(zeile.PartnerSuche, such);

                if (!treffer)
                {
                    // Reiner Zahl-/Währungstext ⇒ exakter Betrag (auch ganzzahlig, Vorzeichen egal).
                    var betrag = SuchBetrag(such);
                    // This check runs only when no text field matched. It compares absolute
                    // values, so „-12,50“ finds a payment of 12.50 and vice versa. Decimal
                    // equality ignores scale, so „12“ also finds 12.00.
                    if (!betrag.HasValue || Math.Abs(zeile.Betrag) != Math.Abs(betrag.Value)) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Die Restforderung einer Zeile ((Brutto-Soll − Korrektur, mindestens 0) − Bezahlt);
        /// <c>null</c>, wenn kein Belegbetrag bekannt ist.
        /// </summary>
        public static decimal? Rest(ZahlungseingangUebersichtItem zeile)
            => zeile?.RechnungBrutto.HasValue == true
                ? Math.Max(0m, zeile.RechnungBrutto.Value - zeile.KorrekturGesamt) - zeile.BezahltGesamt
                : (decimal?)null;

        /// <summary>
        /// CurrentCultureIgnoreCase makes the match depend on the current culture of the thread.
        /// </summary>
        private static bool Enthaelt(string text, string such)
            => !string.IsNullOrEmpty(text) && text.Contains(such, StringComparison.CurrentCultureIgnoreCase);

        // ------------------------------------------------------------------
        // Sortieren
        // ------------------------------------------------------------------

        /// <summary>
        /// Sortiert nach dem gewählten Feld. Tie-Breaker sind DETERMINISTISCH (entscheiden nur bei
        /// gleichem Hauptschlüssel), damit Seiten-Wechsel nichts doppelt oder gar nicht zeigt:
        /// Datum ⇒ Id (bei Aufsteigend Id aufsteigend, sonst absteigend); jedes andere Feld ⇒
        /// Zahlungsdatum absteigend, dann Id absteigend.
        /// </summary>
        public static List<ZahlungseingangUebersichtItem> Sortiere(IEnumerable<ZahlungseingangUebersichtItem> zeilen, ZahlungUebersichtAbfrage abfrage)
        {
            // This sorts a copy, so the input sequence is not reordered; null input gives an empty
            // list.
            var liste = (zeilen ?? Enumerable.Empty<ZahlungseingangUebersichtItem>()).ToList();

            // A missing query or sort field defaults to Datum, descending.
            var sortierung = abfrage?.Sortierung ?? ZahlungUebersichtSortierung.Datum;
            bool auf = abfrage?.Aufsteigend ?? false;
            var text = StringComparer.CurrentCultureIgnoreCase;

            Comparison<ZahlungseingangUebersichtItem> haupt = sortierung switch
            {
                ZahlungUebersichtSortierung.Quelle        => (a, b) => text.Compare(a.Quelle, b.Quelle),
                ZahlungUebersichtSortierung.BelegNr       => (a, b) => VergleicheBelegNr(a.BelegNr, b.BelegNr),
                ZahlungUebersichtSortierung.Partner       => (a, b) => text.Compare(a.Partner ?? string.Empty, b.Partner ?? string.Empty),
                ZahlungUebersichtSortierung.Betrag        => (a, b) => a.Betrag.CompareTo(b.Betrag),
                ZahlungUebersichtSortierung.Zahlungsart   => (a, b) => text.Compare(a.Zahlungsart ?? string.Empty, b.Zahlungsart ?? string.Empty),
                ZahlungUebersichtSortierung.Konto         => (a, b) => VergleicheKonto(a, b),
                ZahlungUebersichtSortierung.Status        => (a, b) => Nullable.Compare(Rest(a), Rest(b)),
                ZahlungUebersichtSortierung.Offen         => (a, b) => Nullable.Compare(Rest(a), Rest(b)),
                ZahlungUebersichtSortierung.RechnungBrutto => (a, b) => Nullable.Compare(a.RechnungBrutto, b.RechnungBrutto),
                ZahlungUebersichtSortierung.BezahltGesamt => (a, b) => a.BezahltGesamt.CompareTo(b.BezahltGesamt),
                ZahlungUebersichtSortierung.Bemerkung     => (a, b) => text.Compare(a.Bemerkung ?? string.Empty, b.Bemerkung ?? string.Empty),
                ZahlungUebersichtSortierung.ErfasstVon    => (a, b) => text.Compare(a.ErfasstVon ?? string.Empty, b.ErfasstVon ?? string.Empty),
                ZahlungUebersichtSortierung.ErfasstAm     => (a, b) => a.ErstelltAm.CompareTo(b.ErstelltAm),
                _                                         => (a, b) => a.Zahlungsdatum.CompareTo(b.Zahlungsdatum),
            };

            liste.Sort((a, b) =>
            {
                int c = haupt(a, b);
                // The direction applies only to the main key. The tie-breakers below keep a fixed
                // order regardless of Aufsteigend.
                if (c != 0) return auf ? c : -c;

                // For Datum the main key has already compared Zahlungsdatum, so this date
                // tie-breaker would decide nothing.
                if (sortierung != ZahlungUebersichtSortierung.Datum)
                {
                    c = b.Zahlungsdatum.CompareTo(a.Zahlungsdatum);   // bei Gleichstand: neueste zuerst
                    if (c != 0) return c;
                }

                // letzter, eindeutiger Tie-Breaker
                return (auf && sortierung == ZahlungUebersichtSortierung.Datum)
                    ? a.Id.CompareTo(b.Id)
                    : b.Id.CompareTo(a.Id);
            });

            return liste;
        }

        /// <summary>Belegnummern, wenn möglich, numerisch vergleichen; Unparsbares ans Ende.</summary>
        private static int VergleicheBelegNr(string a, string b)
        {
            bool aOk = long.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out var an);
            bool bOk = long.TryParse(b, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bn);

            if (aOk && bOk) return an.CompareTo(bn);
            // Parseable numbers come before everything else, and two parseable values compare
            // numerically, so „9“ sorts before „10“. Null and non-numeric values fall back to text
            // order.
            if (aOk != bOk) return aOk ? -1 : 1;
            return StringComparer.CurrentCultureIgnoreCase.Compare(a ?? string.Empty, b ?? string.Empty);
        }

        private static int VergleicheKonto(ZahlungseingangUebersichtItem a, ZahlungseingangUebersichtItem b)
        {
            // A row without a bank account sorts before any row that has one. PayPal decides only
            // when the bank ids are equal.
            int c = Nullable.Compare(a.FirmaBankverbindungId, b.FirmaBankverbindungId);
            return c != 0 ? c : Nullable.Compare(a.PaypalKontoId, b.PaypalKontoId);
        }

        // ------------------------------------------------------------------
        // Kennzahlen & Gruppen
        // ------------------------------------------------------------------

        /// <summary>
        /// Summen/Zähler über die (gefilterte) Liste. Ausgangsrechnungen zählen in
        /// <see cref="ZahlungseingangUebersichtKpi.AnzahlAusgang"/>/<see cref="ZahlungseingangUebersichtKpi.SummeAusgang"/>;
        /// Offen/Bezahlt beziehen sich auf Belege (distinct über DokumentId bzw. EingangbuchId).
        /// </summary>
        public static ZahlungseingangUebersichtKpi Kennzahlen(IEnumerable<ZahlungseingangUebersichtItem> zeilen, DateTime heute)
        {
            var liste = (zeilen ?? Enumerable.Empty<ZahlungseingangUebersichtItem>()).ToList();
            var heuteTag  = heute.Date;
            // Payments dated on or after the first day of the month of heute count toward
            // SummeMonat.
            var monatBeginn = new DateTime(heuteTag.Year, heuteTag.Month, 1);

            // Verrechnungszeilen erzeugen KEINE Kontobewegung — sie zählen nicht in die
            // Summen-KPIs, wohl aber in die Belege-Auswertung unten.
            var kpi = new ZahlungseingangUebersichtKpi
            {
                AnzahlGesamt  = liste.Count,
                SummeGesamt   = liste.Where(z => !z.IstVerrechnung).Sum(z => z.Betrag),
                LetzteZahlung = liste.Count > 0 ? liste.Max(z => z.Zahlungsdatum) : (DateTime?)null,
            };

            foreach (var z in liste)
            {
                // Offsetting rows still count in AnzahlGesamt and in the document counts below.
                // They count in none of the sums or the Ausgang/Eingang counters.
                if (z.IstVerrechnung) continue;

                if (z.DokumentId.HasValue && z.DokumentId.GetValueOrDefault() > 0)
                {
                    kpi.AnzahlAusgang++;
                    kpi.SummeAusgang += z.Betrag;
                }
                else
                {
                    kpi.AnzahlEingang++;
                    kpi.SummeEingang += z.Betrag;
                }

                if (z.Zahlungsdatum >= monatBeginn) kpi.SummeMonat += z.Betrag;
                if (z.Zahlungsdatum.Date == heuteTag)
                {
                    kpi.SummeHeute += z.Betrag;
                    if (z.DokumentId.HasValue && z.DokumentId.GetValueOrDefault() > 0) kpi.SummeHeuteAusgang += z.Betrag;
                }
            }

            // je Beleg (nicht je Zahlung) zählen
            var restPro = liste
                .Where(z => z.RechnungBrutto.HasValue)
                .GroupBy(z => z.DokumentId.GetValueOrDefault() > 0 ? "D:" + z.DokumentId.Value : "B:" + z.EingangbuchId.GetValueOrDefault())
                .Select(g => Rest(g.First()).GetValueOrDefault())
                .ToList();

            // restPro holds one Rest per document, taken from its first row. BezahltGesamt and
            // KorrekturGesamt are per-document totals, so every row of one document yields the
            // same Rest. The "D:"/"B:" prefixes keep a DokumentId and an EingangbuchId with the
            // same number apart. Rows without RechnungBrutto are not counted at all.
            kpi.AnzahlBelege   = restPro.Count;
            kpi.AnzahlOffen    = restPro.Count(r => r > Toleranz);
            // Overpaid documents, with a negative Rest, count as paid. SummeOffen adds up only the
            // positive rests.
            kpi.AnzahlBezahlt  = restPro.Count(r => r <= Toleranz);
            kpi.SummeOffen     = restPro.Where(r => r > Toleranz).Sum();

            return kpi;
        }

        /// <summary>Gruppierung nach Zahlungsart + konkretem Konto.</summary>
        public static List<ZahlungUebersichtGruppe> Gruppen(IEnumerable<ZahlungseingangUebersichtItem> zeilen)
            => (zeilen ?? Enumerable.Empty<ZahlungseingangUebersichtItem>())
                .GroupBy(z => ((z.Zahlungsart ?? string.Empty).Trim(), z.FirmaBankverbindungId, z.PaypalKontoId))
                .Select(g => new ZahlungUebersichtGruppe
                {
                    Zahlungsart     = g.Key.Item1,
                    BankverbindungId = g.Key.Item2,
                    PaypalKontoId    = g.Key.Item3,
                    Anzahl           = g.Count(),
                    Summe            = g.Sum(z => z.Betrag),
                })
                .ToList();

        // ------------------------------------------------------------------
        // Ergebnis in einem Rutsch (fürs ViewModel)
        // ------------------------------------------------------------------

        /// <summary>
        /// Filtern ⇒ Sortieren ⇒ Seite ⇒ Status der Seite ⇒ optional Kennzahlen (über den GEFILTERTEN
        /// Bestand) und Gruppen.
        /// </summary>
        public static ZahlungUebersichtErgebnis Auswerten(
            IEnumerable<ZahlungseingangUebersichtItem> alle,
            ZahlungUebersichtAbfrage abfrage,
            int top, int skip, bool mitKennzahlen, DateTime heute)
        {
            // Without a query every filter is empty, so Passt keeps all rows and sorting falls
            // back to Datum descending.
            abfrage ??= new ZahlungUebersichtAbfrage();

            var alleListe = (alle ?? Enumerable.Empty<ZahlungseingangUebersichtItem>()).ToList();

            var gefiltert = alleListe
                .Where(z => Passt(z, abfrage))
                .ToList();

            var sortiert = Sortiere(gefiltert, abfrage);
            // A negative skip starts at the first row, and a top of 0 or less returns all
            // remaining rows. SetzeStatus then changes only the page rows. Rows outside the page
            // keep their previous status fields, which Kennzahlen and Passt do not read because
            // they compute Rest themselves.
            var seite = sortiert.Skip(Math.Max(0, skip)).Take(top <= 0 ? int.MaxValue : top).ToList();

            // Status nur für die tatsächlich angezeigte Seite setzen.
            foreach (var z in seite) SetzeStatus(z);

            var ergebnis = new ZahlungUebersichtErgebnis
            {
                Zeilen = seite,
            };

            if (mitKennzahlen)
            {
                ergebnis.Kpi = Kennzahlen(gefiltert, heute);

                // Gruppen über alle Zeilen, die den Filter ohne Zahlungsart und Konto erfüllen.
                var ohneArtUndKonto = abfrage with { Zahlungsart = null, OhneZahlungsart = false, BankverbindungId = null, PaypalKontoId = null, OhneKonto = false };
                // Groups drop the payment method and account filters but keep all the others. This
                // way every method/account combination is listed with counts that fit the
                // remaining filter. The groups are built from the full list, not from gefiltert.
                ergebnis.Gruppen = Gruppen(alleListe.Where(z => Passt(z, ohneArtUndKonto)));
            }

            return ergebnis;
        }
    }

    /// <summary>
    /// Baut die Übersichts-Zeilen aus den Zahlungen und den Nachschlage-Tabellen
    /// (Dokumente, Belege, Zahlungssummen je Dokument/Beleg, Benutzer).
    /// </summary>
    public static class ZahlungUebersichtZeilen
    {
        public static List<ZahlungseingangUebersichtItem> Baue(
            IEnumerable<ZahlungseingangModel> zahlungen,
            IReadOnlyDictionary<int, Dokument> dokumente,
            IReadOnlyDictionary<int, BelegModel> belege,
            IReadOnlyDictionary<int, ZahlungseingangAufteilung> dokumentSummen,
            IReadOnlyDictionary<int, ZahlungseingangAufteilung> belegSummen,
            IReadOnlyDictionary<Guid, BenutzerFirma> benutzer)
        {
            var zeilen = new List<ZahlungseingangUebersichtItem>();
            if (zahlungen == null) return zeilen;

            foreach (var z in zahlungen)
            {
                if (z == null) continue;

                // A document and its document sums are looked up only when DokumentId is above 0.
                // Otherwise only the Eingangsbuch tables are used.
                bool hatDokument = z.DokumentId.HasValue && z.DokumentId.GetValueOrDefault() > 0;

                string belegNr = null;
                decimal? rechnungBrutto = null;
                string partner = null, partnerSuche = null;

                if (hatDokument && dokumente != null && dokumente.TryGetValue(z.DokumentId.Value, out var d) && d != null)
                {
                    belegNr = d.Nr.ToString();
                    rechnungBrutto = d.Brutto;
                    string name = string.Join(" ", new[] { d.KundeVorname, d.KundeNachname }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
                    partner = !string.IsNullOrWhiteSpace(d.FirmenNameZusatz) ? d.FirmenNameZusatz.Trim() : name;
                    // The newline keeps the company and customer names apart, so a search text
                    // spanning the end of one and the start of the other does not match.
                    // PartnerSuche stays null for Eingangsbelege.
                    partnerSuche = (d.FirmenNameZusatz ?? string.Empty) + "\n" + (d.KundeVorname ?? string.Empty) + " " + (d.KundeNachname ?? string.Empty);
                }
                else if (!hatDokument && belege != null && belege.TryGetValue(z.EingangbuchId, out var b) && b != null)
                {
                    belegNr = b.BelegNr.ToString();
                    rechnungBrutto = b.Brutto;
                    partner = b.ZahlungsempfaengerName?.Trim();
                }

                ZahlungseingangAufteilung summe = default;
                if (hatDokument && dokumentSummen != null) dokumentSummen.TryGetValue(z.DokumentId.Value, out summe);
                else if (!hatDokument && belegSummen != null) belegSummen.TryGetValue(z.EingangbuchId, out summe);

                string erfasstVon = null;
                // Guid.Empty means no user. ErfasstVonUserId then stays null, and a set user
                // filter never matches the row.
                Guid? erfasstVonId = z.UserId != Guid.Empty ? z.UserId : (Guid?)null;
                if (erfasstVonId.HasValue && benutzer != null && benutzer.TryGetValue(erfasstVonId.Value, out var u) && u != null)
                {
                    var anzeige = string.Join(" ", new[] { u.Vorname, u.Nachname }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
                    // The full name is preferred, and the user name is used only when first and
                    // last name are both blank.
                    erfasstVon = anzeige.Length > 0 ? anzeige : (string.IsNullOrWhiteSpace(u.Benutzername) ? null : u.Benutzername.Trim());
                }

                zeilen.Add(new ZahlungseingangUebersichtItem
                {
                    Id = z.Id,
                    Quelle = hatDokument ? ZahlungUebersichtAuswertung.QuelleAusgang : ZahlungUebersichtAuswertung.QuelleEingang,
                    DokumentId = hatDokument ? z.DokumentId : (int?)null,
                    EingangbuchId = z.EingangbuchId > 0 ? z.EingangbuchId : (int?)null,
                    Zahlungsdatum = z.Zahlungsdatum,
                    Betrag = z.Betrag,
                    Zahlungsart = z.Zahlungsart,
                    Bemerkung = z.Bemerkung,
                    BelegNr = belegNr,
                    Partner = string.IsNullOrWhiteSpace(partner) ? null : partner,
                    PartnerSuche = partnerSuche,
                    RechnungBrutto = rechnungBrutto,
                    FirmaBankverbindungId = z.FirmaBankverbindungId,
                    PaypalKontoId = z.PaypalKontoId,
                    ErfasstVonUserId = erfasstVonId,
                    ErfasstVon = erfasstVon,
                    ErstelltAm = z.ErstelltAm,
                    ExternalReferenceKey = z.ExternalReferenceKey,
                    BezahltGesamt = summe.Bezahlt,
                    KorrekturGesamt = summe.Korrektur,
                });
            }
            return zeilen;
        }
    }
}
