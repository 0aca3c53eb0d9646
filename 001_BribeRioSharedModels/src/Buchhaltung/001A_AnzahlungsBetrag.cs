using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Reine Zahlenregel: Welchen Betrag fordert ein Beleg tatsaechlich? Bei
    /// Abschlags- und Schlussrechnungen kann das weniger sein als der Kopf.
    /// </summary>
    public static class AnzahlungsBetragRegel
    {
        public const string ArtEinfach = "Einfach";
        public const string ArtKumuliert = "Kumuliert";

        /// <summary>Erkennt Abschlags- und Schlussrechnungen, auch mit Leerraum oder anderer Schreibweise.</summary>
        public static bool IstAbschlagsartig(string? dokumentTyp)
        {
            var t = dokumentTyp?.Trim();
            return string.Equals(t, "Abschlagsrechnung", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "Schlussrechnung", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Bestimmt den Anzahlungsbetrag eines Belegs. Ohne Schnappschuss oder
        /// bei unbekannter Abschlagsart bleibt der Kopf stehen, traegt aber den
        /// Hinweis, dass der Betrag nicht bestimmbar ist.
        /// </summary>
        public static AnzahlungsBetrag Bestimme(Dokument? d)
        {
            // With no document, the amount is zero, unreduced and carries no hint. It is not
            // blocked.
            if (d is null)
                return new AnzahlungsBetrag(0, 0, 0, false, null);
            var kopf = new AnzahlungsBetrag(d.Netto, d.Ust, d.Brutto, false, null);

            if (!IstAbschlagsartig(d.DokumentTyp))
                return kopf;

            var snapshot = d.AbschlagsrechnungSnapshot;
            if (snapshot is null)
                return Gesperrt(kopf);

            // Eine ausdrueckliche Forderung im Schnappschuss geht allem anderen vor.
            if (HatAusdruecklicheForderung(snapshot))
                return AusDerForderung(d, snapshot, kopf);

            var art = snapshot.Abschlagsart?.Trim();

            // Kumuliert: der Kopf gilt, solange die Forderung ihm nicht widerspricht.
            if (string.Equals(art, ArtKumuliert, StringComparison.OrdinalIgnoreCase))
                return WidersprichtDemKopf(d, snapshot) ? Gesperrt(kopf) : kopf;

            // Every type other than Kumuliert and Einfach, including null or empty, is treated as
            // undeterminable.
            if (!string.Equals(art, ArtEinfach, StringComparison.OrdinalIgnoreCase))
                return Gesperrt(kopf);

            return AusDemAnspruch(d, snapshot, kopf);
        }

        /// <summary>
        /// Passt die moegliche Forderung zum Kopf der Rechnung? Massgeblich ist
        /// der aktuell faellige Betrag, bei der Schlussrechnung der Restbetrag,
        /// sofern er groesser als null ist.
        /// </summary>
        private static bool WidersprichtDemKopf(Dokument d, AbschlagsrechnungSnapshot snapshot)
        {
            // A final invoice is recognised either by the snapshot flag or by the document type.
            // The remaining amount replaces the currently due amount only when it is positive.
            decimal moeglich = (snapshot.IstSchlussrechnung || string.Equals(d.DokumentTyp?.Trim(), "Schlussrechnung", StringComparison.OrdinalIgnoreCase))
                && snapshot.SchlussrechnungRestbetrag > 0
                    ? snapshot.SchlussrechnungRestbetrag
                    : snapshot.AktuellFaellig;
            // If there is no positive claim, there is nothing to contradict, so the cumulative
            // header still stands.
            if (moeglich <= 0)
                return false;
            // Both sides are rounded to cents before comparing, so sub-cent differences do not
            // block the header. The header gross is compared as an absolute value, so credit-note
            // signs do not matter.
            return Math.Round(moeglich, 2, MidpointRounding.AwayFromZero)
                != Math.Round(Math.Abs(d.Brutto), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>Hinter dem aktuell faelligen Brutto steckt das Nettoverhaeltnis.</summary>
        private static AnzahlungsBetrag AusDemAnspruch(Dokument d, AbschlagsrechnungSnapshot snapshot, AnzahlungsBetrag kopf)
        {
            decimal moeglich = (snapshot.IstSchlussrechnung || string.Equals(d.DokumentTyp?.Trim(), "Schlussrechnung", StringComparison.OrdinalIgnoreCase))
                && snapshot.SchlussrechnungRestbetrag > 0
                    ? snapshot.SchlussrechnungRestbetrag
                    : snapshot.AktuellFaellig;
            moeglich = Math.Round(moeglich, 2, MidpointRounding.AwayFromZero);
            decimal belegBrutto = Math.Round(Math.Abs(d.Brutto), 2, MidpointRounding.AwayFromZero);

            // Ohne Forderung kein Beleg: der Kopf zaehlt nicht still mit.
            if (moeglich <= 0)
                return Gesperrt(kopf);
            // A claim above the receipt gross cannot be split by ratio. The amount is blocked
            // rather than exceeding the header.
            if (moeglich > belegBrutto)
                return Gesperrt(kopf);
            if (moeglich == belegBrutto)
                return kopf;

            // Only a partial claim reaches here (0 < claim < receipt gross). Net keeps the
            // receipt's net-to-gross ratio and VAT is the remainder, so net plus VAT equals the
            // claim exactly. Example: receipt 1000 net / 1190 gross, claim 595 gives net 500.00
            // and VAT 95.00.
            decimal netto = Math.Round(Math.Abs(d.Netto) * (moeglich / belegBrutto), 2, MidpointRounding.AwayFromZero);
            // The fourth argument marks the amount as reduced from the header. Header results and
            // blocked results both carry false here.
            return new AnzahlungsBetrag(netto, moeglich - netto, moeglich, true, null);
        }

        private static AnzahlungsBetrag Gesperrt(AnzahlungsBetrag kopf)
            => new(kopf.Netto, kopf.Ust, kopf.Brutto, false, EuerHinweisGrund.AnzahlungsbetragNichtBestimmbar);

        /// <summary>Die ausdrueckliche Forderung greift, wenn der Schnappschuss sie traegt.</summary>
        public static bool HatAusdruecklicheForderung(AbschlagsrechnungSnapshot? snapshot)
            => snapshot is not null && snapshot.SnapshotVersion >= 2 && snapshot.ForderungBrutto.HasValue;

        /// <summary>
        /// Betrag aus der ausdruecklichen Forderung. Ist sie groesser als der
        /// Beleg oder negativ, ist der Betrag nicht bestimmbar; ist sie kleiner,
        /// wird das Netto im Verhaeltnis des Belegs angesetzt.
        /// </summary>
        private static AnzahlungsBetrag AusDerForderung(Dokument d, AbschlagsrechnungSnapshot snapshot, AnzahlungsBetrag kopf)
        {
            decimal brutto = Math.Round(snapshot.ForderungBrutto!.Value, 2, MidpointRounding.AwayFromZero);
            decimal belegBrutto = Math.Round(Math.Abs(d.Brutto), 2, MidpointRounding.AwayFromZero);
            // A negative explicit claim is never taken as an amount. It blocks the receipt
            // instead.
            if (brutto < 0)
                return Gesperrt(kopf);
            // Equality is tested before the greater-than check, so a claim that matches the header
            // returns the header untouched, without a reduced flag and without a hint.
            if (brutto == belegBrutto)
                return kopf;
            if (brutto > belegBrutto)
                return Gesperrt(kopf);

            // The same ratio rule as in AusDemAnspruch. The claim is already known to lie between
            // zero and the receipt gross, so the division is safe: belegBrutto is greater than
            // brutto, which is at least zero.
            decimal netto = Math.Round(Math.Abs(d.Netto) * (brutto / belegBrutto), 2, MidpointRounding.AwayFromZero);
            return new AnzahlungsBetrag(netto, brutto - netto, brutto, true, null);
        }

        /// <summary>
        /// Netto zu einem Bruttobetrag im Verhaeltnis des Belegs; ohne Belegbrutto
        /// ueber den Steuersatz des Schnappschusses.
        /// </summary>
        private static decimal NettoNachVerhaeltnis(Dokument d, AbschlagsrechnungSnapshot snapshot, decimal brutto)
        {
            decimal belegBrutto = Math.Abs(d.Brutto);
            // With a zero receipt gross, the ratio would divide by zero, so the snapshot tax rate
            // is used instead. Example: 119 at 19 % gives 100.00. If the rate is zero or less, net
            // equals gross.
            if (belegBrutto > 0)
                return Math.Round(Math.Abs(d.Netto) * (brutto / belegBrutto), 2, MidpointRounding.AwayFromZero);
            // Ohne Umsatz im Beleg den Satz des Schnappschusses nehmen.
            return snapshot.UstProzent > 0
                ? Math.Round(brutto / (1m + snapshot.UstProzent / 100m), 2, MidpointRounding.AwayFromZero)
                : brutto;
        }

        /// <summary>
        /// Was der Beleg laut Schnappschuss fordert, samt Quelle. Laesst sich die
        /// Forderung nicht ermitteln, bleibt der Kopf mit der Quelle "nicht bestimmbar".
        /// </summary>
        public static BelegForderung GefordertLautBeleg(Dokument? d)
        {
            if (d is null)
                return new BelegForderung(0, 0, 0, BelegForderungQuelle.Kopf);

            var kopf = new BelegForderung(d.Netto, d.Ust, d.Brutto, BelegForderungQuelle.Kopf);

            if (!IstAbschlagsartig(d.DokumentTyp))
                return kopf;

            var snapshot = d.AbschlagsrechnungSnapshot;
            if (snapshot is null)
                return Unbestimmt(kopf);

            if (HatAusdruecklicheForderung(snapshot))
            {
                decimal brutto = Math.Round(snapshot.ForderungBrutto!.Value, 2, MidpointRounding.AwayFromZero);
                // An explicit net amount in the snapshot wins over the ratio. VAT is always gross
                // minus net, whatever the source.
                decimal netto = snapshot.ForderungNetto.HasValue
                    ? Math.Round(snapshot.ForderungNetto.Value, 2, MidpointRounding.AwayFromZero)
                    : NettoNachVerhaeltnis(d, snapshot, brutto);
                return new BelegForderung(netto, brutto - netto, brutto, BelegForderungQuelle.Schnappschuss);
            }

            bool schluss = snapshot.IstSchlussrechnung
                || string.Equals(d.DokumentTyp?.Trim(), "Schlussrechnung",
                    StringComparison.OrdinalIgnoreCase);

            if (schluss)
            {
                // A positive remaining amount is the claim, even if no explicit claim is present.
                if (snapshot.SchlussrechnungRestbetrag > 0)
                    return AusDemSchnappschuss(d, snapshot, snapshot.SchlussrechnungRestbetrag);
                // Ohne Restbetrag gilt nur eine nachweislich ausgeglichene Schlussrechnung als Nullforderung.
                if (IstBekannteNull(snapshot))
                    return new BelegForderung(0, 0, 0, BelegForderungQuelle.Schnappschuss);
                return Unbestimmt(kopf);
            }

            decimal einfach = snapshot.AktuellFaellig;
            // For progress invoices, a currently due amount of zero or less cannot be determined.
            // It does not count as a zero claim.
            return einfach > 0 ? AusDemSchnappschuss(d, snapshot, einfach) : Unbestimmt(kopf);
        }

        /// <summary>
        /// Ehrlich null nach der Formel: Gesamtsumme minus Abschlaege bleibt
        /// null oder schlaegt ins Negative aus, bei vorhandener Gesamtsumme und
        /// vorhandenen Abschlaegen.
        /// </summary>
        public static bool IstBekannteNull(AbschlagsrechnungSnapshot s)
            => s is not null
                && s.IstSchlussrechnung
                && s.SchlussrechnungRestbetrag == 0
                && s.GesamtsummeBasis > 0
                && s.SummeAbschlaege > 0
                && Math.Round(s.GesamtsummeBasis - s.SummeAbschlaege, 2, MidpointRounding.AwayFromZero) <= 0m;

        private static BelegForderung AusDemSchnappschuss(Dokument d, AbschlagsrechnungSnapshot s, decimal betrag)
        {
            decimal brutto = Math.Round(betrag, 2, MidpointRounding.AwayFromZero);
            decimal netto = NettoNachVerhaeltnis(d, s, brutto);
            return new BelegForderung(netto, brutto - netto, brutto, BelegForderungQuelle.Schnappschuss);
        }

        private static BelegForderung Unbestimmt(BelegForderung kopf)
            => new(kopf.Netto, kopf.Ust, kopf.Brutto, BelegForderungQuelle.NichtBestimmbar);
    }

    /// <summary>
    /// Was die Postenseite glaubt, der Beleg habe zu fordern, samt der Bestimmtheit.
    /// <see cref="BelegForderungQuelle.Kopf"/> ist die Defaultquelle: ohne
    /// Abschlagsrechnung ist der Kopf die Wahrheit, nicht der Mangel.
    /// </summary>
    public readonly struct BelegForderung
    {
        internal BelegForderung(decimal netto, decimal ust, decimal brutto, BelegForderungQuelle quelle)
        {
            Netto = netto;
            Ust = ust;
            Brutto = brutto;
            Quelle = quelle;
        }

        public decimal Netto { get; }
        public decimal Ust { get; }
        public decimal Brutto { get; }
        public BelegForderungQuelle Quelle { get; }

        /// <summary>Die Summen sind nur verteilbar, wenn die Forderung steht.</summary>
        public bool IstBestimmbar => Quelle != BelegForderungQuelle.NichtBestimmbar;
    }

    /// <summary>Wieviel eine Rechnung nach den Zahlungseingaengen wert ist.</summary>
    public readonly struct AnzahlungsZahlungsstand
    {
        public AnzahlungsZahlungsstand(decimal geld, decimal verrechnet)
        {
            Geld = geld;
            Verrechnet = verrechnet;
        }

        /// <summary>Alle Eingaenge ausser Verrechnung und Rechnungskorrektur.</summary>
        public decimal Geld { get; }

        /// <summary>Die Verrechnungsbuchung selbst: steckt schon im Beleg, zaehlt nur einmal.</summary>
        public decimal Verrechnet { get; }

        /// <summary>Geld und Verrechnung zusammen.</summary>
        public decimal Gutgeschrieben => Geld + Verrechnet;

        /// <summary>Rechnungskorrekturen stehen auf der Rechnung selbst, nicht daneben.</summary>
        public static AnzahlungsZahlungsstand Aus(IEnumerable<ZahlungseingangModel> zeilen)
        {
            decimal geld = 0, verrechnet = 0;
            // A null sequence or null rows count as no payments.
            foreach (var z in zeilen ?? Array.Empty<ZahlungseingangModel>())
            {
                if (z is null)
                    continue;
                var art = z.Zahlungsart?.Trim();
                // Corrections are left out of both sums, because they change the invoice itself
                // and would otherwise be counted twice.
                if (string.Equals(art, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.Equals(art, "Verrechnung", StringComparison.OrdinalIgnoreCase))
                    verrechnet += z.Betrag;
                else
                    geld += z.Betrag;
            }
            return new AnzahlungsZahlungsstand(geld, verrechnet);
        }
    }

    /// <summary>
    /// Ergebnis der Pruefung einer Anzahlungsverrechnung: der verrechenbare
    /// Betrag, die beteiligten Abschlagsnummern und, falls nichts geht, der Grund.
    /// </summary>
    public sealed class AnzahlungsVerrechnung
    {
        internal AnzahlungsVerrechnung(decimal betrag, IReadOnlyList<int> nummern, AnzahlungsVerrechnungGrund grund)
        {
            Betrag = betrag;
            AbschlagsNummern = nummern;
            Grund = grund;
        }

        public decimal Betrag { get; }
        public IReadOnlyList<int> AbschlagsNummern { get; }
        public AnzahlungsVerrechnungGrund Grund { get; }
        /// <summary>
        /// Only a positive amount can be booked. Every Nichts result has zero here.
        /// </summary>
        public bool IstMoeglich => Betrag > 0;

        internal static AnzahlungsVerrechnung Nichts(AnzahlungsVerrechnungGrund grund)
            => new(0m, Array.Empty<int>(), grund);
    }

    /// <summary>
    /// Reine Zahlenregel: was die Verrechnung einer Schlussrechnung darf. Die
    /// Grenze sind drei Summen:
    ///
    ///   Schuld der Schlussrechnung:          Brutto minus Anzahlungsbetrag minus Verrechnungen
    ///   die Luft der Rechnung:               Brutto minus Geld und Verrechnungen
    ///   Deckung aus bezahlten Abschlaegen:   je Abschlag das bezahlte Geld, hoechstens sein Anzahlungsbetrag
    ///
    /// Der kleinste der drei Werte gewinnt, kaufmaennisch gerundet.
    /// </summary>
    public static class AnzahlungsVerrechnungRegel
    {
        public const string ErfasstVonKennung = "Anzahlungsverrechnung";
        public const string BemerkungsAnfang = "Verrechnung bereits bezahlter Anzahlungen";

        /// <summary>Erkennt eine Verrechnungsbuchung dieser Regel an der Kennung oder am Anfang der Bemerkung.</summary>
        public static bool IstAnzahlungsverrechnung(ZahlungseingangModel? z)
        {
            if (z is null)
                return false;
            if (!string.Equals(z.Zahlungsart?.Trim(), "Verrechnung", StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(z.ErfasstVon?.Trim(), ErfasstVonKennung, StringComparison.OrdinalIgnoreCase))
                return true;
            // Leading whitespace in the remark is ignored. The recorder tag takes priority over
            // the remark, but either one alone is enough, provided the payment type is
            // Verrechnung.
            return (z.Bemerkung ?? string.Empty).TrimStart().StartsWith(BemerkungsAnfang, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prueft, was gegen die Schlussrechnung verrechnet werden darf. Der
        /// Zahlungsstand je Dokument liefert Geld und bereits Verrechnetes.
        /// </summary>
        public static AnzahlungsVerrechnung Pruefe(
            Dokument? schlussrechnung,
            IReadOnlyCollection<Dokument> abschlaege,
            IReadOnlyDictionary<int, AnzahlungsZahlungsstand> standJeDokument)
        {
            if (schlussrechnung is null
                || !string.Equals(schlussrechnung.DokumentTyp?.Trim(), "Schlussrechnung", StringComparison.OrdinalIgnoreCase))
            {
                return AnzahlungsVerrechnung.Nichts(AnzahlungsVerrechnungGrund.KeineSchlussrechnung);
            }
            // Drafts and cancelled final invoices cannot offset anything, even when the amounts
            // would allow it.
            if (EuerVorgangMapper.IstEntwurf(schlussrechnung) || schlussrechnung.Storniert)
                return AnzahlungsVerrechnung.Nichts(AnzahlungsVerrechnungGrund.BelegNichtWirksam);

            var stand = standJeDokument ?? new Dictionary<int, AnzahlungsZahlungsstand>();

            AnzahlungsZahlungsstand rechnungsStand;
            var schlussrechnungStand = stand.TryGetValue(schlussrechnung.ID, out rechnungsStand)
                ? rechnungsStand
            : new AnzahlungsZahlungsstand(0m, 0m);
            decimal brutto = Math.Round(Math.Abs(schlussrechnung.Brutto), 2, MidpointRounding.AwayFromZero);
            // The claimed amount of the final invoice is taken from AnzahlungsBetragRegel. For a
            // blocked receipt this is the header, so the remaining debt goes to zero or below and
            // nothing is offset.
            decimal bruttoGrenze = Math.Round(Math.Abs(AnzahlungsBetragRegel.Bestimme(schlussrechnung).Brutto), 2, MidpointRounding.AwayFromZero);
            // Offsets already booked count against the debt, so running the check again does not
            // book a second time.
            decimal schlussschuld = Math.Round(
                brutto - bruttoGrenze - schlussrechnungStand.Verrechnet,
                2,
                MidpointRounding.AwayFromZero);
            if (schlussschuld <= 0)
                return AnzahlungsVerrechnung.Nichts(AnzahlungsVerrechnungGrund.NichtsZuDecken);

            // Room on the invoice counts both money and offsets. An invoice already paid in full
            // through other payments gets no further offset.
            decimal rechnungsLuft = Math.Round(
                brutto - schlussrechnungStand.Gutgeschrieben,
                2,
                MidpointRounding.AwayFromZero);
            if (rechnungsLuft <= 0)
                return AnzahlungsVerrechnung.Nichts(AnzahlungsVerrechnungGrund.NichtsOffen);

            decimal deckung = 0m;
            var nummern = new List<int>();
            // The order by number and then ID keeps the list of advance numbers in the remark
            // stable.
            foreach (var a in (abschlaege ?? Array.Empty<Dokument>()).Where(x => x is not null).OrderBy(x => x.Nr).ThenBy(x => x.ID))
            {
                // Entwuerfe und stornierte Abschlaege decken nichts.
                if (EuerVorgangMapper.IstEntwurf(a) || a.Storniert)
                    continue;
                decimal nochHaelt = AnzahlungsBetragRegel.Bestimme(a).Brutto;
                AnzahlungsZahlungsstand abschlagsStand;
                // Only real money paid on an advance covers anything, never its own offsets. The
                // amount is capped at the advance's claimed gross. Example: 1500 paid against a
                // 1190 claim covers 1190.
                decimal eigeneLuft = stand.TryGetValue(a.ID, out abschlagsStand) ? abschlagsStand.Geld : 0m;
                decimal anteil = Math.Min(Math.Max(0m, eigeneLuft), Math.Max(0m, nochHaelt));
                if (anteil <= 0)
                    continue;
                deckung += anteil;
                nummern.Add(a.Nr);
            }
            if (deckung <= 0)
                return AnzahlungsVerrechnung.Nichts(AnzahlungsVerrechnungGrund.KeineBezahlteAnzahlung);

            // The smallest of cover, debt and room wins. Example: cover 2380, debt 1800, room 2000
            // books 1800.
            decimal buchung = Math.Round(Math.Min(Math.Min(deckung, schlussschuld), rechnungsLuft), 2, MidpointRounding.AwayFromZero);
            return new AnzahlungsVerrechnung(buchung, nummern, AnzahlungsVerrechnungGrund.Keiner);
        }

        /// <summary>
        /// Die Verrechnungsbuchung fuer eine pruefbare Schlussrechnung; null,
        /// wenn nichts zu verrechnen ist.
        /// </summary>
        public static ZahlungseingangModel? BaueBuchung(
            Dokument? schlussrechnung,
            AnzahlungsVerrechnung? verrechnung,
            DateTime tag,
            int firmaId,
            Guid userId)
        {
            if (schlussrechnung is null || verrechnung is null || !verrechnung.IstMoeglich)
                return null;

            // When there are no numbers, the remark is just the fixed opening, so
            // IstAnzahlungsverrechnung still recognises the booking.
            var nummern = verrechnung.AbschlagsNummern.Count == 0
                ? string.Empty
                : string.Join(", ", verrechnung.AbschlagsNummern);

            return new ZahlungseingangModel
            {
                FirmaId = firmaId,
                UserId = userId,
                DokumentId = schlussrechnung.ID,
                EingangbuchId = schlussrechnung.BelegId ?? 0,
                Zahlungsdatum = tag,
                Betrag = verrechnung.Betrag,
                Zahlungsart = "Verrechnung",
                Bemerkung = string.IsNullOrEmpty(nummern)
                    ? BemerkungsAnfang
                    : $"{BemerkungsAnfang} (Abschlagsrechnung {nummern})",
                ErfasstVon = ErfasstVonKennung
            };
        }
    }
}
