/*
 * Computes the tax-group breakdown of down-payment and final invoices, and splits up the payment
 * side of a billing process. Normalisiere merges groups by rate and category. Skaliere spreads a
 * target gross over the groups, and Abzueglich subtracts earlier credits from them.
 * ErgaenzeAbschlag and ErgaenzeSchluss chain these steps to fill a snapshot's base, credit and
 * claim groups, then write its claim totals through SetzeForderung. Amounts are rounded to cents
 * by Runde, and scaling gives the rounding remainder to one group so the group totals hit the
 * target exactly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Abrechnung
{
    public static class AbrechnungsRechner
    {
        /// <summary>
        /// Rounds to cents with midpoints going away from zero, so 2.345 becomes 2.35 and -2.345
        /// becomes -2.35.
        /// </summary>
        public static decimal Runde(decimal wert) => decimal.Round(wert, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Merges groups that share a rate-and-category key into fresh objects by summing net, tax
        /// and gross, so the inputs are not changed; a null sequence or null entries count as
        /// empty. Groups whose three sums are all zero are dropped, and the rest are sorted by rate
        /// descending, then by category.
        /// </summary>
        public static List<AbschlagsSteuergruppe> Normalisiere(IEnumerable<AbschlagsSteuergruppe> gruppen)
        {
            Dictionary<string, AbschlagsSteuergruppe> nachSchluessel = new(StringComparer.Ordinal);
            List<string> reihenfolge = [];
            foreach (AbschlagsSteuergruppe g in gruppen ?? [])
            {
                if (g == null) continue;
                string schluessel = Schluessel(g);
                if (!nachSchluessel.TryGetValue(schluessel, out AbschlagsSteuergruppe vorhanden))
                {
                    vorhanden = new AbschlagsSteuergruppe
                    {
                        UstProzent = g.UstProzent,
                        Kategorie = g.Kategorie
                    };
                    nachSchluessel[schluessel] = vorhanden;
                    reihenfolge.Add(schluessel);
                }
                vorhanden.Netto += g.Netto;
                vorhanden.Ust += g.Ust;
                vorhanden.Brutto += g.Brutto;
            }
            return [.. reihenfolge.Select(k => nachSchluessel[k])
                .Where(g => g.Netto != 0m || g.Ust != 0m || g.Brutto != 0m)
                .OrderByDescending(g => g.UstProzent)
                .ThenBy(g => g.Kategorie)];
        }

        /// <summary>
        /// Spreads a target gross over the groups in proportion to their gross and keeps each
        /// group's net-to-gross ratio. Example: groups of 119 (19%) and 107 (7%) scaled to 113 give
        /// 53.50 to the 7% group (107 × 113 / 226) and the remaining 59.50 to the larger 19% group,
        /// each with a net of 50.00.
        /// </summary>
        public static List<AbschlagsSteuergruppe> Skaliere(
            IEnumerable<AbschlagsSteuergruppe> gruppen,
            decimal zielBrutto,
            decimal ersatzUstProzent = 0m)
        {
            decimal ziel = Runde(zielBrutto);
            // A target that rounds to zero gives an empty list, and callers check for that case.
            if (ziel == 0m) return [];
            List<AbschlagsSteuergruppe> basis = [.. Normalisiere(gruppen).Where(g => g.Brutto != 0m)];
            decimal summe = basis.Sum(g => g.Brutto);
            // When there is no gross to weigh by, including groups whose gross cancels out to
            // zero, a single group at the fallback rate carries the whole target; 119 at 19% gives
            // net 100 and tax 19, and a rate of zero or less makes net equal gross.
            if (basis.Count == 0 || summe == 0m)
            {
                decimal netto = ersatzUstProzent > 0m ? Runde(ziel / (1m + ersatzUstProzent / 100m)) : ziel;
                return
                [
                    new AbschlagsSteuergruppe
                    {
                        UstProzent = ersatzUstProzent,
                        Netto = netto,
                        Ust = ziel - netto,
                        Brutto = ziel
                    }
                ];
            }

            // The group with the largest absolute gross takes the rounding remainder later; on a
            // tie the first such group is chosen.
            int groesster = 0;
            for (int i = 1; i < basis.Count; i++)
            {
                if (Math.Abs(basis[i].Brutto) > Math.Abs(basis[groesster].Brutto)) groesster = i;
            }

            AbschlagsSteuergruppe[] skaliert = new AbschlagsSteuergruppe[basis.Count];
            decimal zugewiesen = 0m;
            for (int i = 0; i < basis.Count; i++)
            {
                if (i == groesster) continue;
                decimal brutto = Runde(basis[i].Brutto * ziel / summe);
                zugewiesen += brutto;
                skaliert[i] = MitBrutto(basis[i], brutto);
            }
            // Giving this group the remainder makes the scaled gross add up exactly to the target,
            // to the cent.
            skaliert[groesster] = MitBrutto(basis[groesster], ziel - zugewiesen);
            return [.. skaliert.Where(g => g.Brutto != 0m)];
        }

        /// <summary>
        /// Subtracts each deduction set from normalized copies of the base, key by key; a key found
        /// only in a deduction gets a new group with negative amounts. All result objects are new,
        /// so neither the base nor the deductions change.
        /// </summary>
        public static List<AbschlagsSteuergruppe> Abzueglich(
            IEnumerable<AbschlagsSteuergruppe> basis,
            IEnumerable<IEnumerable<AbschlagsSteuergruppe>> abzuege)
        {
            Dictionary<string, AbschlagsSteuergruppe> gruppen = new(StringComparer.Ordinal);
            foreach (AbschlagsSteuergruppe g in Normalisiere(basis))
                gruppen[Schluessel(g)] = Kopie(g);
            foreach (IEnumerable<AbschlagsSteuergruppe> set in abzuege ?? [])
            {
                foreach (AbschlagsSteuergruppe vorlage in Normalisiere(set))
                {
                    string schluessel = Schluessel(vorlage);
                    if (!gruppen.TryGetValue(schluessel, out AbschlagsSteuergruppe eintrag))
                    {
                        eintrag = new AbschlagsSteuergruppe
                        {
                            UstProzent = vorlage.UstProzent,
                            Kategorie = vorlage.Kategorie
                        };
                        gruppen[schluessel] = eintrag;
                    }
                    eintrag.Netto -= vorlage.Netto;
                    eintrag.Ust -= vorlage.Ust;
                    eintrag.Brutto -= vorlage.Brutto;
                }
            }
            List<AbschlagsSteuergruppe> ergebnis = Normalisiere(gruppen.Values);
            List<AbschlagsSteuergruppe> negativ = [.. ergebnis.Where(g => g.Brutto < 0m)];
            List<AbschlagsSteuergruppe> positiv = [.. ergebnis.Where(g => g.Brutto > 0m)];
            // If all remaining groups have the same sign, the result is returned as is, which can
            // leave it entirely negative.
            if (negativ.Count == 0 || positiv.Count == 0) return ergebnis;

            // Otherwise the negative gross is folded into the positive group with the largest
            // gross, at that group's net-to-gross ratio, and the negative groups are dropped.
            // Example: a 19% group with net 100 and gross 119 plus a 7% group at -10.70 leaves
            // gross 108.30, net 91.01 (108.30 × 100 / 119, rounded) and tax 17.29.
            AbschlagsSteuergruppe ziel = positiv.OrderByDescending(g => g.Brutto).First();
            decimal faktor = ziel.Brutto == 0m ? 1m : ziel.Netto / ziel.Brutto;
            decimal gewuenschterBrutto = ziel.Brutto + negativ.Sum(g => g.Brutto);
            decimal gewuenschterNetto = Runde(gewuenschterBrutto * faktor);
            // This changes an element of ergebnis, which Normalisiere created, so no caller's
            // objects are touched.
            ziel.Brutto = gewuenschterBrutto;
            ziel.Netto = gewuenschterNetto;
            ziel.Ust = gewuenschterBrutto - gewuenschterNetto;

            return Normalisiere(ergebnis.Where(g => g.Brutto >= 0m));
        }

        /// <summary>
        /// Adds up the non-null groups into one. The rate is kept only if every group has the same
        /// rate; otherwise it is 0, as it is for empty input. The category comes from the first
        /// group.
        /// </summary>
        public static AbschlagsSteuergruppe Summe(IEnumerable<AbschlagsSteuergruppe> gruppen)
        {
            List<AbschlagsSteuergruppe> liste = [.. (gruppen ?? []).Where(g => g != null).Select(g => g!)];
            List<decimal> steuersaetze = [.. liste.Select(g => g.UstProzent).Distinct()];
            return new AbschlagsSteuergruppe
            {
                UstProzent = steuersaetze.Count == 1 ? steuersaetze[0] : 0m,
                Kategorie = liste.Count > 0 ? liste[0].Kategorie : 0,
                Netto = liste.Sum(g => g.Netto),
                Ust = liste.Sum(g => g.Ust),
                Brutto = liste.Sum(g => g.Brutto)
            };
        }

        /// <summary>
        /// Fills a down-payment snapshot in place and returns the same instance. The positions are
        /// first scaled to the snapshot's total base, and that base is then scaled to the amount
        /// currently due, so the claim groups keep the base's proportions.
        /// </summary>
        public static AbschlagsrechnungSnapshot ErgaenzeAbschlag(
            AbschlagsrechnungSnapshot snapshot,
            IEnumerable<AbschlagsSteuergruppe> positionsGruppen)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            List<AbschlagsSteuergruppe> positionen = Normalisiere(positionsGruppen);
            List<AbschlagsSteuergruppe> basis = Skaliere(positionen, snapshot.GesamtsummeBasis, snapshot.UstProzent);
            // If the base came out empty because its total rounds to zero, the unscaled positions
            // are scaled instead.
            List<AbschlagsSteuergruppe> forderung = Skaliere(basis.Count > 0 ? basis : positionen,
                snapshot.AktuellFaellig, snapshot.UstProzent);

            snapshot.SnapshotVersion = 2;
            snapshot.BasisGruppen = basis;
            snapshot.ForderungGruppen = forderung;
            // The claim gross is the rounded due amount; net comes from the claim groups, or from
            // the snapshot rate when there are none.
            SetzeForderung(snapshot, Runde(snapshot.AktuellFaellig), forderung);
            return snapshot;
        }

        /// <summary>
        /// Fills a final-invoice snapshot in place. The base groups are scaled to the total base,
        /// each earlier credit is normalized, the credits are subtracted from the base, and the
        /// claim is made to match the stored remaining amount.
        /// </summary>
        public static AbschlagsrechnungSnapshot ErgaenzeSchluss(
            AbschlagsrechnungSnapshot snapshot,
            IEnumerable<AbschlagsSteuergruppe> positionsGruppen,
            IEnumerable<AbschlagsAnrechnung> anrechnungen)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            List<AbschlagsSteuergruppe> basis = Normalisiere(positionsGruppen);
            List<AbschlagsSteuergruppe> skalierteBasis = Skaliere(basis, snapshot.GesamtsummeBasis, snapshot.UstProzent);
            // Falls back to the unscaled base when the total base rounds to zero.
            List<AbschlagsSteuergruppe> endsumme = skalierteBasis.Count > 0 ? skalierteBasis : basis;
            List<AbschlagsAnrechnung> normalisierteAnrechnungen = [];
            foreach (AbschlagsAnrechnung anrechnung in anrechnungen ?? [])
            {
                if (anrechnung == null) continue;
                // Passen die gespeicherten Steuergruppen zum Bruttowert der Anrechnung, werden sie
                // übernommen; andernfalls wird die Endsumme auf den Bruttowert skaliert.
                AbschlagsSteuergruppe vorhandeneBruttosumme = Summe(anrechnung.Gruppen);
                List<AbschlagsSteuergruppe> gruppen =
                    vorhandeneBruttosumme.Brutto == AbrechnungsRechner.Runde(anrechnung.Brutto)
                        && anrechnung.Gruppen is { Count: > 0 }
                            ? Normalisiere(anrechnung.Gruppen)
                            : Skaliere(endsumme, anrechnung.Brutto, snapshot.UstProzent);
                // Each credit's totals are recomputed from its groups, and the received amount is
                // clamped between zero and that gross; with a gross of 119, a received 150 becomes
                // 119 and -5 becomes 0.
                AbschlagsSteuergruppe summe = Summe(gruppen);
                normalisierteAnrechnungen.Add(new AbschlagsAnrechnung
                {
                    DokumentId = anrechnung.DokumentId,
                    Nr = anrechnung.Nr,
                    Datum = anrechnung.Datum,
                    Netto = summe.Netto,
                    Ust = summe.Ust,
                    Brutto = summe.Brutto,
                    Erhalten = Math.Min(Math.Max(0m, Runde(anrechnung.Erhalten)), Math.Max(0m, summe.Brutto)),
                    Gruppen = gruppen
                });
            }

            List<AbschlagsSteuergruppe> forderung = Abzueglich(skalierteBasis,
                normalisierteAnrechnungen.Select(a => a.Gruppen));
            // The stored remaining amount wins. If the subtraction does not land on it to the
            // cent, the claim groups are rescaled to it, or the total groups are used when no
            // claim groups remain.
            decimal gewuenschterRest = Runde(snapshot.SchlussrechnungRestbetrag);
            if (Summe(forderung).Brutto != gewuenschterRest)
                forderung = Skaliere(forderung.Count > 0 ? forderung : endsumme, gewuenschterRest,
                    snapshot.UstProzent);

            snapshot.SnapshotVersion = 2;
            snapshot.IstSchlussrechnung = true;
            snapshot.BasisGruppen = skalierteBasis;
            snapshot.Anrechnungen = normalisierteAnrechnungen;
            snapshot.ForderungGruppen = forderung;
            SetzeForderung(snapshot, gewuenschterRest, forderung);
            return snapshot;
        }

        /// <summary>
        /// Builds a credit entry from a down-payment document. Its amounts come from
        /// AnzahlungsBetragRegel.GefordertLautBeleg, and the received value is clamped between zero
        /// and that gross.
        /// </summary>
        public static AbschlagsAnrechnung Anrechnung(Dokument abschlag, decimal erhalten)
        {
            if (abschlag == null) throw new ArgumentNullException(nameof(abschlag));
            Buchhaltung.BelegForderung brutto = Buchhaltung.AnzahlungsBetragRegel.GefordertLautBeleg(abschlag);
            AbschlagsrechnungSnapshot snapshot = abschlag.AbschlagsrechnungSnapshot;
            List<AbschlagsSteuergruppe>? gruppen = null;
            // Claim groups are copied only when the snapshot holds an explicit claim with groups;
            // otherwise Gruppen stays null, and ErgaenzeSchluss then rebuilds the groups by
            // scaling.
            if (Buchhaltung.AnzahlungsBetragRegel.HatAusdruecklicheForderung(snapshot))
            {
                gruppen = snapshot?.ForderungGruppen is { Count: > 0 } forderungen
                    ? [.. forderungen.Select(Kopie)]
                    : null;
            }

            return new AbschlagsAnrechnung
            {
                DokumentId = abschlag.ID,
                Nr = abschlag.Nr,
                Datum = abschlag.Datum,
                Netto = brutto.Netto,
                Ust = brutto.Ust,
                Brutto = brutto.Brutto,
                Erhalten = Math.Min(Math.Max(0m, Runde(erhalten)), Math.Max(0m, brutto.Brutto)),
                Gruppen = gruppen
            };
        }

        /// <summary>
        /// A document is effective unless it is null, flagged as cancelled (a null flag counts as
        /// not cancelled), carries the status Storniert in any letter case or with surrounding
        /// spaces, or is a draft according to EuerVorgangMapper.
        /// </summary>
        public static bool IstWirksam(Dokument d)
            => d is not null
               && d.Storniert != true
               && !string.Equals(d.DokumentStatus?.Trim(), "Storniert", StringComparison.OrdinalIgnoreCase)
               && !Buchhaltung.EuerVorgangMapper.IstEntwurf(d);

        /// <summary>
        /// Sorts payment lines by their trimmed type, ignoring case. Correction lines are added
        /// with their sign inverted. Offset lines go either to down-payment offsets or to plain
        /// offsets, depending on AnzahlungsVerrechnungRegel. Any other type, including a missing
        /// one, counts as money, and null lines are skipped.
        /// </summary>
        public static AbrechnungsTilgung Tilgung(IEnumerable<ZahlungseingangModel> zeilen)
        {
            decimal geld = 0m, verrechnet = 0m, anzahlungsverrechnung = 0m, korrektur = 0m;
            foreach (ZahlungseingangModel z in zeilen ?? [])
            {
                if (z is null) continue;
                string art = z.Zahlungsart?.Trim() ?? string.Empty;
                // Die kanonischen Buchungsarten des Programms.
                if (string.Equals(art, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase)) korrektur += -z.Betrag;
                else if (string.Equals(art, "Verrechnung",
                    StringComparison.OrdinalIgnoreCase))
                {
                    if (Buchhaltung.AnzahlungsVerrechnungRegel.IstAnzahlungsverrechnung(z)) anzahlungsverrechnung += z.Betrag;
                    else verrechnet += z.Betrag;
                }
                else geld += z.Betrag;
            }
            return new AbrechnungsTilgung(geld, verrechnet, anzahlungsverrechnung, korrektur);
        }

        /// <summary>
        /// Tax is set to gross minus net, so the three totals always add up after rounding. Without
        /// groups, net is derived from the snapshot rate; for example, 238 at 19% gives 200.
        /// </summary>
        private static void SetzeForderung(
            AbschlagsrechnungSnapshot s,
            decimal brutto,
            IReadOnlyCollection<AbschlagsSteuergruppe> gruppen)
        {
            decimal netto = gruppen.Count > 0
                ? gruppen.Sum(g => g.Netto)
                : s.UstProzent > 0m ? Runde(brutto / (1m + s.UstProzent / 100m)) : brutto;
            s.ForderungBrutto = brutto;
            s.ForderungNetto = netto;
            s.ForderungUst = brutto - netto;
        }

        /// <summary>
        /// Keeps the template's rate, category and net-to-gross ratio at the new gross; a template
        /// with zero gross makes net equal gross.
        /// </summary>
        private static AbschlagsSteuergruppe MitBrutto(AbschlagsSteuergruppe vorlage, decimal brutto)
        {
            decimal netto = vorlage.Brutto == 0m ? brutto : Runde(brutto * vorlage.Netto / vorlage.Brutto);
            return new AbschlagsSteuergruppe
            {
                UstProzent = vorlage.UstProzent,
                Kategorie = vorlage.Kategorie,
                Netto = netto,
                Ust = brutto - netto,
                Brutto = brutto
            };
        }

        private static AbschlagsSteuergruppe Kopie(AbschlagsSteuergruppe g) => new()
        {
            UstProzent = g.UstProzent, Kategorie = g.Kategorie, Netto = g.Netto, Ust = g.Ust, Brutto = g.Brutto
        };

        /// <summary>
        /// The rate is written invariantly with at most four decimals, so 19 and 19.00 share a key,
        /// followed by a bar and the category.
        /// </summary>
        private static string Schluessel(AbschlagsSteuergruppe g)
            => g.UstProzent.ToString("0.####", CultureInfo.InvariantCulture) + "|" +
               g.Kategorie.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Beträge der Zahlungsseite eines Abrechnungsvorgangs.</summary>
    public readonly struct AbrechnungsTilgung
    {
        public AbrechnungsTilgung(decimal geld, decimal verrechnet, decimal anzahlungsverrechnung, decimal korrektur)
        {
            Geld = geld; Verrechnet = verrechnet; Anzahlungsverrechnung = anzahlungsverrechnung; Korrektur = korrektur;
        }

        public decimal Geld { get; }

        /// <summary>Summe der Verrechnungszeilen, die keine Anzahlungsverrechnung sind.</summary>
        public decimal Verrechnet { get; }

        /// <summary>Verrechnung einer echten Abschlags-Anzahlung gegen die Schlussrechnung.</summary>
        public decimal Anzahlungsverrechnung { get; }

        /// <summary>
        /// This is positive when correction lines carry negative amounts, because Tilgung inverts
        /// their sign.
        /// </summary>
        public decimal Korrektur { get; }

        /// <summary>Tatsächlich beglichener bzw. anrechenbarer Betrag.</summary>
        public decimal Getilgt => Geld + Verrechnet;
    }

    /// <summary>Kaufmännische Tilgung über alle wirksamen Abrechnungsbelege eines Vorgangs.</summary>
    public sealed class AbrechnungsUebersicht
    {
        public int BasisDokumentId { get; init; }
        public decimal GesamtBrutto { get; init; }
        public decimal BereitsBerechnet { get; init; }
        public decimal BereitsBezahlt { get; init; }
        public decimal Korrekturen { get; init; }
        /// <summary>
        /// Can be negative when more has been paid than invoiced, whereas RestZumBerechnen never
        /// goes below zero.
        /// </summary>
        public decimal Offen => BereitsBerechnet - BereitsBezahlt;
        public decimal RestZumBerechnen => Math.Max(0m, GesamtBrutto - BereitsBerechnet);
        public int AnzahlAbschlaege { get; init; }
        public bool HatAktiveSchlussrechnung { get; init; }
        public bool HatUnbestimmbareBelege => UnbestimmbareBelegNummern.Count > 0;

        /// <summary>
        /// Belegnummern (Nr), die wirksam, aber zur Abrechnung nicht bestimmbar sind.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<int> UnbestimmbareBelegNummern { get; init; }
            = System.Array.Empty<int>();

        public AbrechnungsStatus Status { get; init; }
    }
}
