/*
 * Prepares and checks the 2026 fixed-asset schedule for a cash-basis profit statement. AusRegister
 * turns an asset register into an editable work state. That state holds a JSON snapshot of the
 * copied register, its SHA-256 fingerprint and one proposed asset card per register entry, with
 * opening book values taken from the depreciation schedule. Berechnen later re-reads the snapshot,
 * checks the fingerprint, register coverage and every card, and computes per-card depreciation,
 * special depreciation, disposal and proceeds, which it sums into form field IDs. A card that
 * raises any blocking note loses all its field amounts. Pool cards of one acquisition year are
 * reconciled together after the card loop, and a vehicle flag is set last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BribeRio.SharedModels.Tax.Euer.Formular;

/// <summary>Erste AVEÜR-Jahresrechnung. Private Nutzung wird nicht doppelt gekürzt.</summary>
public static class AveuerRechner2026
{
    /// <summary>
    /// Builds a work state for the period von..bis, which defaults to calendar 2026. The lesbar
    /// flag is stored unchanged, and Berechnen raises a blocking note when it is false. Cards are
    /// only proposals: the class stays Ungeklaert except for electric vehicles, and Berechnen
    /// rejects Ungeklaert until a class is chosen.
    /// </summary>
    public static AveuerArbeitsstand2026 AusRegister(
        IEnumerable<Anlagegut> register,
        bool lesbar,
        DateTime? von = null,
        DateTime? bis = null)
    {
        ArgumentNullException.ThrowIfNull(register);
        // Time parts are dropped, so an acquisition at any hour on the last day still counts as
        // inside the period.
        var start  = (von ?? new DateTime(2026, 1, 1)).Date;
        var ende   = (bis ?? new DateTime(2026, 12, 31)).Date;
        // The same list feeds both the serialized snapshot and the card loop, so the stored JSON
        // and the proposed cards describe identical data.
        var kopien = register.Select(a => a.Kopie()).ToList();

        var arbeitsstand = new AveuerArbeitsstand2026
        {
            RegisterLesbar = lesbar,
            RegisterJson   = AveuerRegisterJson2026.Serialisieren(kopien)
        };
        // The fingerprint is taken over the exact JSON string. Berechnen recomputes it with the
        // same Hash method, so changing RegisterJson without updating RegisterHash raises a
        // blocking note.
        arbeitsstand.RegisterHash = Hash(arbeitsstand.RegisterJson);

        // Fetched once and shared by every AnfangAusKern call in the loop.
        var regelwerk = AfaRegelwerk.Aktuell();

        foreach (var g in kopien)
        {
            // Tax data is parsed only when present. A parse result that is not computable makes
            // the asset neither private nor fully business, so its assignment stays Ungeklaert.
            AnlageSteuerdatenPruefung? steuer = g.AnlageSteuerdatenJson is null
                ? null : AnlageSteuerdatenRegeln.Parse(g.AnlageSteuerdatenJson);
            // Private only when the parsed data is computable and marks the asset as private
            // property; such cards are pre-marked as excluded below.
            var privat = steuer?.IstBerechenbar == true &&
                         steuer.Daten.Vermoegenszuordnung == AnlageVermoegenszuordnung.Privatvermoegen;

            // Both ends are inclusive. An asset bought inside the period gets its cost as an
            // addition and has no opening value.
            var imZeitraum = g.Anschaffungsdatum.Date >= start &&
                             g.Anschaffungsdatum.Date <= ende;

            // Register methods map one to one, and any other method becomes Ungeklaert, which
            // Berechnen blocks. Only these six values can come out of this switch, so
            // DigitalEinjaehrig, LeistungsAfa and GepruefteEinzelberechnung must be chosen by the
            // user.
            var verfahren = g.Methode switch
            {
                AfaMethode.Linear                => AveuerVerfahren.Linear,
                AfaMethode.Degressiv             => AveuerVerfahren.Degressiv,
                AfaMethode.Elektrofahrzeug       => AveuerVerfahren.ElektrofahrzeugStaffel,
                AfaMethode.GeringwertigesWirtschaftsgut => AveuerVerfahren.Gwg,
                AfaMethode.Sammelposten          => AveuerVerfahren.Sammelposten,
                _                                => AveuerVerfahren.Ungeklaert
            };
            var degressiv = g.Methode == AfaMethode.Degressiv;
            var elektro = g.Methode == AfaMethode.Elektrofahrzeug;

            // Opening value is zero for new acquisitions and a fifth-based remainder for pools.
            // Other assets take the book value from the end of the previous year in the
            // depreciation schedule, or null when that schedule cannot compute.
            decimal? anfang = null;
            if (imZeitraum) anfang = 0m;
            else if (g.Methode == AfaMethode.Sammelposten)
            {
                // Counts the pool fifths still open at the start of the year, floored at zero.
                // Example: basis 900, acquired 2024, start 2026 gives 5 − 2 = 3 fifths, so 900 × 3
                // / 5 = 540; acquired 2020 gives 0.
                var vorjahre = Math.Max(0, 5 - (start.Year - g.Anschaffungsdatum.Year));
                // Rounded to cents so that it passes the whole-cent check in Berechnen.
                anfang = Rund(g.Bemessungsgrundlage * vorjahre / 5m);
            }
            else anfang = AnfangAusKern(g, start.Year, regelwerk);

            // Decided here: RegisterId and QuellBelegId (null becomes 0), class Kraftfahrzeuge
            // only for the electric method, and a degressive switch year kept only when it is not
            // after the start year. Assignment is fully business only with computable non-private
            // tax data. Private cards are excluded with a reason, and their proof and check flags
            // are preset so that Berechnen accepts the exclusion as a non-blocking note.
            // Historical cost and addition swap depending on whether the acquisition lies in the
            // period.
            arbeitsstand.Anlagen.Add(new AveuerAnlage2026
            {
                RegisterId = g.Id,
                QuellBelegId = g.QuellBelegId ?? 0,
                Bezeichnung = g.Bezeichnung,
                Verfahren = verfahren,
                Klasse = elektro ? AveuerAnlagenklasse.Kraftfahrzeuge : AveuerAnlagenklasse.Ungeklaert,
                ReinesElektrofahrzeug = elektro,
                DegressiverSatzProzent = degressiv ? g.AfaSatz : null,
                WechselZuLinearJahr = degressiv && g.WechselLinearAb is { } wechsel && wechsel <= start.Year
                    ? g.WechselLinearAb : null,
                Zuordnung = steuer?.IstBerechenbar == true && !privat
                    ? AveuerZuordnung.VollstaendigesBetriebsvermoegen : AveuerZuordnung.Ungeklaert,
                NichtImJahrEnthalten = privat,
                AusschlussBegruendung = privat
                    ? "Dokumentiertes Privatvermögen: betriebliche Nutzungseinlage außerhalb der AVEÜR." : "",
                NachweiseVorhanden = privat,
                JahreswerteGeprueft = privat,
                Anschaffungsdatum = g.Anschaffungsdatum,
                AfaBeginn = g.AfaBeginn,
                NutzungsdauerMonate = g.NutzungsdauerMonate,
                HistorischeAnschaffungskosten = imZeitraum ? 0 : g.Bemessungsgrundlage,
                BuchwertAnfang = anfang,
                Zugaenge = imZeitraum ? g.Bemessungsgrundlage : 0,
                AfaBemessungsgrundlage = g.Bemessungsgrundlage,
                NettoGrenzbetrag = g.AnschaffungskostenNetto,
                AbgangDatum = g.AbgangDatum,
                HinweisAusRegister = $"Register {g.Id}; Kategorie: {g.Kategorie}; betriebliche Nutzung: " +
                    $"{g.BetrieblicherAnteil.ToString(CultureInfo.InvariantCulture)} %. Klasse und steuerliche Zuordnung ausdrücklich prüfen. " +
                    $"Ursprünglicher unzerlegter Abgangserlös: {g.AbgangErloes?.ToString(CultureInfo.InvariantCulture) ?? "nicht erfasst"}."
            });
        }

        return arbeitsstand;
    }

    /// <summary>
    /// Derives the opening book value for an asset acquired before the period. Returns null when
    /// the method needs a useful life and the months lie outside 1..1200, or when the schedule is
    /// not computable. Berechnen then blocks the card with AveuerJahreswerte because the opening
    /// value is missing.
    /// </summary>
    private static decimal? AnfangAusKern(
        Anlagegut g,
        int jahr,
        AfaRegelwerk regelwerk)
    {
        if (AfaRechner.BrauchtNutzungsdauer(g.Methode) &&
            (g.NutzungsdauerMonate <= 0 || g.NutzungsdauerMonate > 1200))
            return null;
        // The Kopie result is adjusted instead of g: business share 100, no tax data and no sale
        // proceeds. The opening value therefore reflects the full business basis and is not cut by
        // private use.
        var bereinigt = g.Kopie();
        bereinigt.BetrieblicherAnteil = 100;
        bereinigt.AnlageSteuerdatenJson = null;
        bereinigt.AbgangErloes = null;

        var verlauf = AbschreibungsverlaufBauer.Baue(
            bereinigt, 1, regelwerk);
        // Reads the book value at the end of the year before jahr. If the schedule has no value
        // for that year, the full assessment basis is used. Example: jahr 2026 reads the 2025 end
        // value.
        return verlauf.Rechenbar
            ? verlauf.BuchwertAmEnde(jahr - 1) ?? verlauf.Bemessungsgrundlage
            : null;
    }

    /// <summary>
    /// Validates a work state for the period von..bis and computes per-card results and form-field
    /// totals. Structural or period errors return at once with a single blocking note. Every later
    /// problem is collected, so one call reports all issues together.
    /// </summary>
    public static AveuerRechenErgebnis2026 Berechnen(
        AveuerArbeitsstand2026 s,
        DateTime von,
        DateTime bis)
    {
        ArgumentNullException.ThrowIfNull(s);
        var r   = new AveuerRechenErgebnis2026();
        // From here on dates are compared by day only, so the period limits are inclusive on both
        // ends.
        von     = von.Date;
        bis     = bis.Date;

        // Local helper: a note is blocking unless sperrend is false, and id ties the note to a
        // card.
        void Err(string code, string text, bool sperrend = true, string id = "")
            => r.Hinweise.Add(new EuerFormularHinweis { Code = code, Text = text, Sperrend = sperrend, QuellId = id });

        // Without these lists no later check can run, so the method returns with only this note
        // and no card results.
        if (s.Anlagen is null || s.ErsetzteQuellIds is null || s.Quellenzuordnungen is null)
        {
            Err("AveuerStruktur", "Anlagen- und Quellenlisten dürfen nicht fehlen.", true);
            return r;
        }

        // A null snapshot or hash counts as an empty string. An empty snapshot skips the hash
        // check and the register coverage checks altogether.
        var json = s.RegisterJson ?? "";
        var hash = s.RegisterHash ?? "";
        // Accepts only schema version 1 and a period that starts and ends in 2026. A short year
        // such as 2026-04-01 to 2026-12-31 passes.
        if (s.SchemaVersion != 1 || von.Year != 2026 || bis.Year != 2026 || von > bis)
        {
            Err("AveuerZeitraum",
                "Die AVEÜR-Jahresrechnung unterstützt den Kalenderjahrgang 2026 einschließlich bestätigter Rumpfjahre.",
                true);
            return r;
        }
        // These three flags are the user's confirmations. Each missing one adds a blocking note,
        // but the calculation continues.
        if (!s.RegisterLesbar)
            Err("AveuerRegisterNichtLesbar", "Das Register konnte nicht vollständig gelesen werden. Eine neue vollständige Quelle verwenden.", true);
        if (!s.RegisterVollstaendig)
            Err("AveuerRegisterVollstaendig", "Vollständigkeit der Anlagen einschließlich nicht abnutzbarer Anlagen und Vorjahres-Pools bestätigen.", true);
        if (!s.QuellenabgleichBestaetigt)
            Err("AveuerQuellenabgleich",
                "Vorhandene AfA-/Abgangsquellen und Verkaufserlöse mit den neuen Anlagenbeiträgen abstimmen; kein doppelter Ansatz.", true);

        if (json.Length > 0)
        {
            // Recomputes the SHA-256 fingerprint over the stored JSON; a missing hash also counts
            // as a mismatch.
            if (hash.Length == 0 || AveuerRechner2026.Hash(json) != hash)
                Err("AveuerRegisterHash", "Der gespeicherte Registerauszug stimmt nicht mit seinem Prüfabdruck überein.", true);
        }
        // Maps register entries by Id. The loop later uses it to find each card's tax data through
        // RegisterId. Cards with RegisterId 0 never match, because Id 0 is filtered out.
        var registerAnlagen     = new Dictionary<int, Anlagegut>();
        if (json.Length > 0)
        {
            // Only a JsonException from reading the snapshot becomes a note; other exceptions
            // propagate to the caller.
            try
            {
                var g = AveuerRegisterJson2026.Deserialisieren(json);
                // TryAdd keeps the first entry when an Id repeats in the snapshot.
                foreach (var a in g.Where(x => x.Id != 0)) registerAnlagen.TryAdd(a.Id, a);

                // Jeder Registerposten wird in der Anlagenliste angeboten. Ein
                // belegtes Privatvermögen erhält dort einen Ausschluss,
                // statt eine Quelle aus dem Register zu entfernen und damit
                // unprüfbar zurückzulassen.
                foreach (var reg in g.Where(a => a.Id > 0))
                    if (!s.Anlagen.Any(a => a is not null && a.RegisterId == reg.Id))
                        Err("AveuerRegisterAbdeckung",
                            $"Registeranlage {reg.Id} ({reg.Bezeichnung}) fehlt. Eine Anlagenkarte mit belegtem Ausschluss verwenden, statt Quellen zu entfernen.",
                            true);
                // Only positive register Ids count as known origins. A card for an asset outside
                // the register uses RegisterId 0 and passes this check.
                var ids = g.Where(a => a.Id > 0).Select(a => a.Id).ToHashSet();
                if (s.Anlagen.Any(a => a is not null && a.RegisterId > 0 && !ids.Contains(a.RegisterId)))
                    Err("AveuerRegisterHerkunft",
                        "Eine Anlagenkarte behauptet eine Register-ID, die im gespeicherten Auszug nicht vorkommt. Freie Ergänzungen mit Register-ID 0 erfassen.",
                        true);
            }
            catch (JsonException) { Err("AveuerRegisterJson", "Der Registerauszug kann nicht gelesen werden.", true); }
        }

        // Null cards group under a null key, which IsNullOrWhiteSpace treats as missing. A null
        // card therefore raises this note as well as AveuerAnlageFehlt in the loop.
        if (s.Anlagen.GroupBy(a => a?.Id).Any(g => string.IsNullOrWhiteSpace(g.Key) || g.Count() > 1))
            Err("AveuerDoppelteAnlage", "Jede Anlagenkarte benötigt eine eindeutige ID.", true);
        // Two cards pointing at one register asset would count it twice in the field totals.
        if (s.Anlagen.Where(a => a is not null && a.RegisterId > 0).GroupBy(a => a.RegisterId)
                .Any(g => g.Count() > 1))
            Err("AveuerDoppeltesRegister", "Eine Registeranlage ist mehrfach in der Jahresvorbereitung enthalten.", true);
        // Uses ordinal comparison, so replaced source Ids that differ only in case count as
        // distinct.
        if (s.ErsetzteQuellIds.Distinct(StringComparer.Ordinal).Count() != s.ErsetzteQuellIds.Count)
            Err("AveuerDoppelteQuelle", "Eine abgelöste Quelle ist mehrfach zugeordnet.", true);

        // Collects the acquisition years in which an included card uses the pool and does not
        // leave in its acquisition year. A missing disposal date compares as unequal to the year,
        // so such a card counts. These years drive the 250 EUR GWG limit and the same-year pool
        // consistency check.
        var poolAnschaffungsjahre = s.Anlagen.Where(a => a is not null && !a.NichtImJahrEnthalten &&
                a.Verfahren == AveuerVerfahren.Sammelposten && a.AbgangDatum?.Year != (int?)a.Anschaffungsdatum.Year)
            .Select(a => a.Anschaffungsdatum.Year).ToHashSet();
        // Holds the pool cards that passed all checks, for the joint per-year reconciliation after
        // the loop; basis is the ownership-scaled AfA basis.
        var poolSammlung = new List<(AveuerAnlage2026 euer, AveuerAnlagenErgebnis2026 z, int jahr, decimal basis)>();

        foreach (var a in s.Anlagen)
        {
            if (a is null) { Err("AveuerAnlageFehlt", "Leere Anlagenkarte im Arbeitsstand.", true); continue; }

            void AnlageFehler(string code, string text) => Err(code, a.Bezeichnung + ": " + text, true, a.Id);
            void AnlageHinweis(string code, string text) => Err(code, a.Bezeichnung + ": " + text, false, a.Id);

            // Number of notes before this card. At the end, any blocking note from this index
            // onward cancels the card's field contributions.
            var anz = r.Hinweise.Count;
            AnlageSteuerdaten? steuer = null;
            // Tax data is looked up through the stored register snapshot rather than taken from
            // the card.
            if (registerAnlagen.TryGetValue(a.RegisterId, out var regAnlage) &&
                regAnlage.AnlageSteuerdatenJson is { } rawSteuer)
            {
                var p = AnlageSteuerdatenRegeln.Parse(rawSteuer);
                // Tax data that is not computable blocks with the parser's own message.
                if (!p.IstBerechenbar) Err("AveuerAnlageSteuerdaten", a.Bezeichnung + ": " + p.Fehler, id: a.Id);
                else
                {
                    steuer = p.Daten;
                    var privat = steuer.Vermoegenszuordnung == AnlageVermoegenszuordnung.Privatvermoegen;
                    // Private property must be excluded. Business property must be assigned fully
                    // with exactly 100 percent ownership, because private use is handled in the
                    // usage calculation and must not shrink the basis a second time.
                    if (privat && !a.NichtImJahrEnthalten)
                        Err("AveuerPrivatvermoegen", a.Bezeichnung + ": Privatvermögen gehört nicht in den AVEÜR-Bestand.", id: a.Id);
                    if (!privat && (a.Zuordnung != AveuerZuordnung.VollstaendigesBetriebsvermoegen ||
                                    a.EigentumsanteilProzent != 100m))
                        Err("AveuerNutzungKeineEigentumsquote", a.Bezeichnung + ": Die geprüfte betriebliche AK-Basis darf nicht nochmals um die private Nutzungsquote gekürzt werden.", id: a.Id);
                }
            }

            // Excluded cards create no result entry and no field amounts. The exclusion is
            // accepted only with a reason, proof and a confirmed check, and then appears as a
            // non-blocking note carrying the reason.
            if (a.NichtImJahrEnthalten)
            {
                if (string.IsNullOrWhiteSpace(a.AusschlussBegruendung) || !a.JahreswerteGeprueft || !a.NachweiseVorhanden)
                    Err("AveuerAusschluss", a.Bezeichnung + ": Ausschluss aus dem Jahresbestand benötigt Begründung, Nachweis und bestätigte Jahresprüfung.", id: a.Id);
                else
                    Err("AveuerAusschlussNachweis", a.Bezeichnung + ": nicht im Jahresbestand: " + a.AusschlussBegruendung,
                        sperrend: false, id: a.Id);
                continue;
            }
            // Assets acquired after the period end are skipped with a non-blocking note and get no
            // result entry.
            if (a.Anschaffungsdatum.Date > bis)
            {
                Err("AveuerZukuenftigeAnlage", a.Bezeichnung + ": liegt nach dem Gewinnermittlungszeitraum und ist nicht enthalten.", sperrend: false, id: a.Id);
                continue;
            }
            // Depreciable non-pool assets that left before the period are skipped silently. They
            // are kept when there is a part or instalment case, a special disposal case, or an
            // inflow dated in 2026.
            if (a.AbgangDatum is { } vorAbgang && vorAbgang.Date < von &&
                a.Verfahren != AveuerVerfahren.Sammelposten &&
                !NichtAbnutzbar(a.Klasse) && !a.TeilOderRatenfall &&
                a.Abgangsfall == AveuerAbgangsfall.Keiner &&
                (a.ZuflussDatum is not { } vorzufluss || vorzufluss.Year != 2026)) continue;

            // The result entry is added before validation, so a blocked card still appears in
            // r.Anlagen, only without field amounts.
            var z = new AveuerAnlagenErgebnis2026 { Id = a.Id, Bezeichnung = a.Bezeichnung, Klasse = a.Klasse };
            r.Anlagen.Add(z);

            // Felder has no entry for Ungeklaert, so a card with an unclear class fails here.
            if (string.IsNullOrWhiteSpace(a.Bezeichnung) || !Felder.ContainsKey(a.Klasse))
                AnlageFehler("AveuerKlasse", "Bezeichnung und amtliche Anlagenklasse fehlen.");
            if (!Enum.IsDefined(a.Verfahren) || a.Verfahren == AveuerVerfahren.Ungeklaert)
                AnlageFehler("AveuerVerfahren", "Abschreibungsverfahren ausdrücklich auswählen.");
            if (a.Zuordnung == AveuerZuordnung.Ungeklaert || !Enum.IsDefined(a.Zuordnung))
                AnlageFehler("AveuerZuordnung", "Gesamtzuordnung zum Betriebsvermögen oder tatsächlichen Eigentumsanteil feststellen; private Nutzung ist keine Eigentumskürzung.");
            // Ownership must lie above 0 and up to 100, and a fully business card must state
            // exactly 100.
            if (a.EigentumsanteilProzent <= 0 || a.EigentumsanteilProzent > 100 ||
                (a.Zuordnung == AveuerZuordnung.VollstaendigesBetriebsvermoegen && a.EigentumsanteilProzent != 100m))
                AnlageFehler("AveuerEigentumsanteil", "Eigentumsanteil muss zur ausdrücklichen Gesamtzuordnung passen (über 0 bis 100 %).");
            if (!a.VoraussetzungenBestaetigt || !a.NachweiseVorhanden || !a.JahreswerteGeprueft || string.IsNullOrWhiteSpace(a.Pruefvermerk))
                AnlageFehler("AveuerPruefung", "Verfahrensvoraussetzungen, Nachweise und Jahreswerte mit Prüfvermerk bestätigen.");
            if (a.Anschaffungsdatum == default || a.AfaBeginn == default || a.AfaBeginn.Date < a.Anschaffungsdatum.Date)
                AnlageFehler("AveuerDatum", "Anschaffung und AfA-Beginn nachvollziehbar erfassen (Beginn nicht vor Anschaffung).");
            // All basis amounts must be non-negative whole-cent values up to 10^18, and the
            // opening value must be present. Example: 10.005 fails because Rund gives 10.01.
            if (new[] { a.HistorischeAnschaffungskosten, a.Zugaenge, a.Minderungen,
                        a.AfaBemessungsgrundlage, a.NettoGrenzbetrag, a.VorjahresSonderAfa, a.SonderAfa,
                        a.IabHinzurechnung, a.IabHerabsetzung }.Any(x =>
                            x < 0 || x > 1_000_000_000_000_000m || x != Rund(x)) ||
                a.BuchwertAnfang is not { } anfangWert || anfangWert < 0 || anfangWert != Rund(anfangWert))
                AnlageFehler("AveuerJahreswerte", "AK, Buchwert, Zugänge, Minderungen und Sonderbeträge als nicht negative Centbeträge erfassen.");
            // Optional amounts may be null; when given, they must be non-negative whole cents.
            if (new[] { a.ManuelleAfa, a.ManuelleSonderAfa,
                   a.ManuellerSteuerlicherAbgang, a.ErloesNetto, a.ErloesUmsatzsteuer,
                   a.Entnahmewert }.Any(x => x.HasValue && (x < 0 || x != Rund(x.Value))))
                AnlageFehler("AveuerBetrag", "Manuelle Beträge, Erlöse und Entnahmewert müssen nicht negative Centbeträge sein.");
            // New acquisition means acquired on or after the period start. In a short year
            // starting 2026-04-01, a February 2026 purchase counts as an existing asset.
            var neuzugang = a.Anschaffungsdatum.Date >= von;
            // A new acquisition must carry its cost only in Zugaenge.
            if (neuzugang && (a.HistorischeAnschaffungskosten != 0 || a.BuchwertAnfang != 0))
                AnlageFehler("AveuerAnfangNeuzugang", "Eine im Zeitraum erworbene Anlage hat keine historischen AK und keinen Anfangsbuchwert; AK gehören in Zugänge.");
            // For special current assets, the opening value must equal the historical cost amount.
            if (a.Klasse == AveuerAnlagenklasse.BesonderesUmlaufvermoegen &&
                a.BuchwertAnfang != a.HistorischeAnschaffungskosten)
                AnlageFehler("AveuerUmlaufAnfang", "Besonderes Umlaufvermögen: historischer/fortgeführter Kostenbestand AVEÜR93 ist zugleich Anfangsbuchwert. Frühere Kostenabzüge in beiden Werten berücksichtigen.");
            if (!neuzugang && a.BuchwertAnfang > a.HistorischeAnschaffungskosten)
                AnlageFehler("AveuerAnfangUeberAk", "Der Anfangsbuchwert übersteigt die bereinigten historischen Anschaffungs-/Herstellungskosten.");
            // Example: opening 100 plus additions 50 allow reductions of at most 150. A missing
            // opening value counts as 0.
            if (a.Minderungen > a.Zugaenge + (a.BuchwertAnfang ?? 0))
                AnlageFehler("AveuerMinderung", "Die AK-Minderung übersteigt den verfügbaren Buchwert einschließlich Zugängen.");
            // Later additions or reductions to an existing asset are accepted only in the checked
            // individual calculation or for non-depreciable assets. The automatic methods assume
            // an unchanged basis.
            if (a.Zugaenge > 0 && !neuzugang && a.Verfahren != AveuerVerfahren.GepruefteEinzelberechnung &&
                a.Verfahren != AveuerVerfahren.NichtAbnutzbar)
                AnlageFehler("AveuerNachtraeglicheAk",
                    "Nachträgliche AK/HK benötigen die dokumentierte Jahres-Einzelberechnung; für Poolgüter neuen Zugang des Entstehungsjahrgangs erfassen.");
            // Manual amounts are read only in the checked individual branch, so entering them
            // elsewhere blocks instead of being silently ignored.
            if (a.Verfahren != AveuerVerfahren.GepruefteEinzelberechnung &&
                (a.ManuelleAfa is not null || a.ManuelleSonderAfa is not null))
                AnlageFehler("AveuerManuellVerfahren", "Manuelle AfA/Sonder-AfA nur im Verfahren Geprüfte Einzelberechnung eintragen.");
            if (a.Minderungen > 0 && !neuzugang && a.Verfahren != AveuerVerfahren.GepruefteEinzelberechnung && a.Verfahren != AveuerVerfahren.NichtAbnutzbar)
                AnlageFehler("AveuerMinderungEinzelfall",
                    "Nachträgliche Minderungen benötigen eine geprüfte Jahres-Einzelberechnung mit zutreffender AfA-Basis und zeitlicher Wirkung.");
            // The pool fifth is taken from the unchanged basis, so any reduction on a pool card
            // blocks.
            if (a.Verfahren == AveuerVerfahren.Sammelposten && a.Minderungen != 0)
                AnlageFehler("AveuerPoolMinderung", "Nachträgliche Poolminderungen sind nicht über die unveränderte Fünftelauflösung darstellbar; den Jahrgang gesondert prüfen.");

            // EÜR-Anteile dürfen akzeptierte Nettobeträge rein proportional
            // teilen. AfA, Sonder-AfA und Abgangsbuchwert werden getrennt
            // gerundet; kein USt-Teil und kein Zufluss wird daraus abgeleitet.
            var oss = a.Zuordnung == AveuerZuordnung.AnteiligerEigentumsanteil ? a.EigentumsanteilProzent / 100m : 1m;
            // oss is the ownership fraction, e.g. 50 % gives 0.5. Example: historical cost
            // 1,234.57 × 0.5 = 617.285, which rounds to 617.29.
            z.HistorischeAnschaffungskosten = Rund(a.HistorischeAnschaffungskosten * oss);
            z.BuchwertAnfang = Rund((a.BuchwertAnfang ?? 0) * oss);
            // The addition is netted by reductions and by the investment-deduction reduction. If
            // that drives opening plus addition below zero, the negative book value check blocks.
            z.Zugang = Rund((a.Zugaenge - a.Minderungen - a.IabHerabsetzung) * oss);
            // Reductions are deducted from the AfA basis only for new acquisitions. For existing
            // assets they are left to the individual calculation.
            var afaBasis = Rund((a.AfaBemessungsgrundlage - a.IabHerabsetzung -
                                 (neuzugang ? a.Minderungen : 0m)) * oss);

            // Part disposal and instalment sale are recognized only when TeilOderRatenfall is set
            // together with the matching Abgangsfall.
            var teilfall = a.TeilOderRatenfall && a.Abgangsfall == AveuerAbgangsfall.Teilabgang;
            var ratenfall = a.TeilOderRatenfall &&
                            a.Abgangsfall == AveuerAbgangsfall.Ratenverkauf;
            // Flag and case must agree. The flag with Keiner blocks, and so does a case without
            // the flag. An instalment case also needs the disposal kind Verkauf.
            if (!Enum.IsDefined(a.Abgangsfall) ||
                (a.TeilOderRatenfall && a.Abgangsfall == AveuerAbgangsfall.Keiner) ||
                (!a.TeilOderRatenfall && a.Abgangsfall != AveuerAbgangsfall.Keiner) ||
                (ratenfall && a.Abgangsart != AveuerAbgangsart.Verkauf))
                AnlageFehler("AveuerAbgangsfall",
                    "Beim gesondert geprüften Abgang ausdrücklich Teilabgang mit verbleibendem Bestand, Ratenverkauf oder anderen belegten Sonderfall auswählen. Ratenverkauf erfordert die Abgangsart Verkauf.");

            // Marks a depreciable non-pool asset that left before the period and is not a part
            // disposal.
            var vorjahresabgang = a.AbgangDatum is { } vor && vor.Date < von &&
                                  a.Verfahren != AveuerVerfahren.Sammelposten &&
                                  !NichtAbnutzbar(a.Klasse) && !teilfall;
            // Without a part or instalment case nothing of such an asset may remain. All its
            // amounts are forced to zero after the note.
            if (vorjahresabgang && !a.TeilOderRatenfall)
            {
                if (z.BuchwertAnfang != 0 || z.Zugang != 0)
                    AnlageFehler("AveuerVorjahresabgang",
                        "Bereits im Vorjahr abgegangenes abnutzbares Gut darf keinen aktuellen Anfangsbuchwert/Zugang tragen. Der spätere Erlös bleibt separat zu erfassen.");
                z.HistorischeAnschaffungskosten = 0;
                z.BuchwertAnfang = 0;
                z.Zugang = 0;
                afaBasis = 0;
            }
            // Remaining cost from an earlier instalment sale is allowed only in the checked
            // individual calculation. Manual AfA must be exactly 0, and null fails this
            // comparison. Manual special AfA must be null or 0, and current special AfA 0.
            if (vorjahresabgang && a.TeilOderRatenfall &&
                (a.Verfahren != AveuerVerfahren.GepruefteEinzelberechnung ||
                 a.ManuelleAfa != 0 || (a.ManuelleSonderAfa ?? 0) != 0 ||
                 a.SonderAfa != 0))
                AnlageFehler("AveuerVorjahresRatenwahl",
                    "Restkosten aus einem Vorjahres-Ratenverkauf benötigen dokumentierte Ratenwahl und geprüfte Einzelberechnung mit Jahres-AfA und Sonder-AfA ausdrücklich 0.");
            // Book value available this year; it is the upper bound for AfA, special AfA and
            // disposal.
            var verfugbar = z.BuchwertAnfang + z.Zugang;
            if (verfugbar < 0 || afaBasis < 0) AnlageFehler("AveuerNegativerBuchwert", "Buchwert bzw. AfA-Basis wird negativ.");
            // Unscaled basis before the investment-deduction reduction, used for the 50 % limit
            // and the special-AfA cap.
            var afaBasisVorMinderung = a.AfaBemessungsgrundlage -
                                       (neuzugang ? a.Minderungen : 0m);
            if (a.IabHinzurechnung != 0 || a.IabHerabsetzung != 0)
            {
                // Example: a basis of 10,000 allows an add-back and a reduction of at most 5,000
                // each, with the reduction not above the add-back. Only origin years 2023 to 2025
                // pass, and only for new movable assets.
                var iabZulaessig = neuzugang && Beweglich(a.Klasse) &&
                    a.IabHerabsetzung <= afaBasisVorMinderung * 0.5m &&
                    a.IabHerabsetzung <= a.IabHinzurechnung &&
                    a.IabHinzurechnung <= afaBasisVorMinderung * 0.5m &&
                    a.IabUrsprungsjahr is >= 2023 and <= 2025;
                if (!iabZulaessig)
                    AnlageFehler("AveuerIab", "§7g-Hinzurechnung/Herabsetzung benötigen laufende Anschaffung eines geeigneten beweglichen Guts, IAB-Jahr 2023–2025 und höchstens 50 % AK; Herabsetzung höchstens Hinzurechnung.");
                else
                {
                    // Accepted amounts go straight into the card's field contributions. They are
                    // removed again if the card ends up blocked.
                    Add(z, "E26_036_138", Rund(a.IabHerabsetzung * oss));
                    // The add-back field depends on the origin year: 2023, 2024, otherwise 2025.
                    Add(z, a.IabUrsprungsjahr == 2023 ? "E26_085_180" :
                           a.IabUrsprungsjahr == 2024 ? "E26_086_181" : "E26_087_182",
                        Rund(a.IabHinzurechnung * oss));
                }
            }

            // verfahren is the method actually applied. It differs from a.Verfahren only for pool
            // assets that leave in their acquisition year.
            var verfahren = a.Verfahren;
            // True when the disposal date lies inside the period. It limits the AfA months and
            // decides whether a withdrawal is recognized.
            var nachAbgang = a.AbgangDatum is { } abbruchPruef &&
                             abbruchPruef.Date >= von && abbruchPruef.Date <= bis;

            // Such an asset never enters the pool. It is depreciated linearly up to disposal
            // instead, with a non-blocking note.
            if (a.Verfahren == AveuerVerfahren.Sammelposten &&
                a.AbgangDatum?.Year == a.Anschaffungsdatum.Year)
            {
                verfahren = AveuerVerfahren.Linear;
                AnlageHinweis("AveuerPoolErwerbsjahrAbgang",
                    "Ausscheiden im Erwerbsjahr: keine Poolaufnahme; gewöhnliche lineare AfA bis Abgang und eigener Restbuchwertabzug (BMF 30.09.2010 Rz. 10).");
            }

            // GWG and pool limits apply to the net limit amount after the investment-deduction
            // reduction. Example: net 1,100 with a reduction of 200 gives 900, inside the pool
            // range.
            var geringwert = a.NettoGrenzbetrag - a.IabHerabsetzung;
            // This switch reads a.Verfahren, so the GWG/pool class checks also apply to pool
            // assets switched to linear. The pool range check below reads verfahren and skips
            // them.
            switch (a.Verfahren)
            {
                case AveuerVerfahren.Gwg:
                case AveuerVerfahren.Sammelposten:
                {
                    if (!Beweglich(a.Klasse) || !a.SelbstaendigNutzbar ||
                        (a.NettoGrenzbetrag <= 0 && a.AfaBemessungsgrundlage > 0) ||
                        geringwert < 0)
                        AnlageFehler("AveuerGwgPoolKlasse", "GWG/Pool erfordern geeignete selbständig nutzbare bewegliche Wirtschaftsgüter und den geprüften Wert ohne enthaltene USt.");
                    if (a.Verfahren == AveuerVerfahren.Gwg && !neuzugang && a.BuchwertAnfang != 0)
                        AnlageFehler("AveuerGwgVorjahresbuchwert",
                            "Ein Vorjahres-GWG muss nach dem Sofortabzug Buchwert 0 haben. Einen abweichenden Altverlauf gesondert prüfen.");
                    // Example: net 600 is fine as GWG, but it blocks when another card of the same
                    // acquisition year uses the pool, because then only up to 250 is allowed.
                    if (a.Verfahren == AveuerVerfahren.Gwg &&
                        (geringwert > 800 || (poolAnschaffungsjahre.Contains(a.Anschaffungsdatum.Year) && geringwert > 250)))
                        AnlageFehler("AveuerGwgGrenze","GWG-Grenze 800 EUR; bei Pooljahreswahl nur bis 250 EUR sofortiger GWG-Abzug.");
                    // The pool range is over 250 up to and including 1,000.
                    if (verfahren == AveuerVerfahren.Sammelposten &&
                        (geringwert <= 250 || geringwert > 1000))
                        AnlageFehler("AveuerPoolGrenze", "Poolaufnahme nur bei Wert über 250 bis einschließlich 1.000 EUR nach Herabsetzung.");
                    break;
                }
            }
            // A pool year binds all eligible additions of that year. An eligible item within the
            // pool range that is not pooled blocks, unless it leaves in its acquisition year.
            if (poolAnschaffungsjahre.Contains(a.Anschaffungsdatum.Year) &&
                Beweglich(a.Klasse) && a.SelbstaendigNutzbar &&
                geringwert > 250 && geringwert <= 1000 &&
                a.Verfahren != AveuerVerfahren.Sammelposten &&
                a.AbgangDatum?.Year != a.Anschaffungsdatum.Year)
                AnlageFehler("AveuerPoolJahreswahl","Ein anderer geeigneter Zugang desselben Jahres wählt den Pool; die einheitliche Jahreswahl ist widersprüchlich.");

            // In the checked individual calculation the amounts are taken as entered and only
            // scaled by ownership; none of the automatic methods run.
            if (a.Verfahren == AveuerVerfahren.GepruefteEinzelberechnung)
            {
                // A null AfA blocks, but the calculation continues with 0 so that the remaining
                // checks can still report.
                if (a.ManuelleAfa == null)
                {
                    AnlageFehler("AveuerEinzelberechnung", "Geprüfte Einzelberechnung benötigt ausdrücklich bezifferte Jahres-AfA (auch null Euro) und den dokumentierten Rechenweg.");
                }
                z.Afa = Rund((a.ManuelleAfa ?? 0m) * oss);
                // Manual special AfA takes precedence over SonderAfa when both are given; a
                // conflict between them is reported after the method switch.
                z.SonderAfa = Rund((a.ManuelleSonderAfa ?? a.SonderAfa) * oss);
                // Die amtliche AVEÜR-Zeile 12 bildet genau den §7b-Betrag
                // für Gebäude ab. Erhöhte Absetzung für Baudenkmale nach
                // §7h/§7i ist keine Zeile 12, sondern Bestandteil der AfA.
                if (a.Klasse == AveuerAnlagenklasse.Gebaeude &&
                    z.SonderAfa != 0 && !a.GebaeudeSonderAfa7bBestaetigt)
                    AnlageFehler("AveuerGebaeudeSondernorm",
                        "Gebäude-Sonderbetrag in AVEÜR-Zeile 12 ausschließlich für §7b bestätigen; erhöhte Absetzungen nach §7h/7i gehören in die Jahres-AfA, nicht in diesen Sonderbetrag.");
                // Special AfA fits only buildings or movable classes.
                if (z.SonderAfa != 0 && a.Klasse != AveuerAnlagenklasse.Gebaeude && !Beweglich(a.Klasse))
                    AnlageFehler("AveuerSonderKlasse", "Diese Klasse besitzt kein amtliches Sonder-AfA-Feld. Den Sonderfall mit zutreffender gesetzlicher Einordnung prüfen.");
            }
            else
            {
            // Buildings and other land must use the individual calculation, otherwise the
            // automatic methods below would run for them.
            if (a.Klasse is AveuerAnlagenklasse.Gebaeude or AveuerAnlagenklasse.AndereGrundstuecke or AveuerAnlagenklasse.ArbeitszimmerGebaeude)
                AnlageFehler("AveuerGebaeudeEinzelberechnung", "Gebäude-/Grundstücksverfahren einschließlich §7b/7h/7i anhand eigener Voraussetzungen als geprüfte Jahres-Einzelberechnung erfassen.");
            // Class and the non-depreciable choice must agree in both directions.
            if (NichtAbnutzbar(a.Klasse) && verfahren != AveuerVerfahren.NichtAbnutzbar)
                AnlageFehler("AveuerNichtAbnutzbar", "Diese Klasse wird nicht automatisch abgeschrieben.");
            if (!NichtAbnutzbar(a.Klasse) && verfahren == AveuerVerfahren.NichtAbnutzbar)
                AnlageFehler("AveuerAbnutzbarkeit", "Die Klasse und Wahl nicht abnutzbar widersprechen sich; Sonderfälle einzeln prüfen.");
            if (a.SonderAfa != 0 || a.VorjahresSonderAfa != 0)
            {
                // The cap rate is 40 % for acquisitions from 2024 on and 20 % before.
                var satz = a.Anschaffungsdatum.Year >= 2024 ? 0.40m : 0.20m;
                if (!Beweglich(a.Klasse) ||
                    verfahren == AveuerVerfahren.ElektrofahrzeugStaffel ||
                    verfahren == AveuerVerfahren.Gwg ||
                    verfahren == AveuerVerfahren.Sammelposten ||
                    !a.SonderAfaVoraussetzungenBestaetigt)
                    AnlageFehler("AveuerSonderAfaVoraussetzungen", "§7g-Sonder-AfA benötigt geeignete bewegliche Anlage und bestätigte Gewinn-/Nutzungs-/Verbleibensvoraussetzungen; nicht neben GWG/Pool/E-Auto-Staffel.");
                // Allowed in the acquisition year and the four following years. Example: acquired
                // 2022 still passes in 2026; acquired 2021 does not.
                if (a.SonderAfa != 0 && (2026 < a.Anschaffungsdatum.Year ||
                    2026 > a.Anschaffungsdatum.Year + 4))
                    AnlageFehler("AveuerSonderAfaZeitraum", "Sonder-AfA nur im Anschaffungsjahr und den vier Folgejahren.");
                // Prior and current special AfA together are capped on the unscaled basis.
                // Example: basis 10,000, reduction 4,000, acquired 2025 gives (10,000 − 4,000) ×
                // 0.40 = 2,400.
                if (a.VorjahresSonderAfa + a.SonderAfa >
                    (afaBasisVorMinderung - a.IabHerabsetzung) * satz)
                    AnlageFehler("AveuerSonderAfaGrenze", "Vorjährige und laufende Sonder-AfA überschreiten gemeinsam den Anschaffungsjahrgangs-Höchstbetrag (20 bzw. 40 %).");
                // Scaled after the checks, because the checks compare unscaled amounts.
                z.SonderAfa = Rund(a.SonderAfa * oss);
            }

            // Depreciation runs from the later of AfA start and period start. It ends at the
            // disposal date when that lies inside the period, otherwise at the period end.
            var anfang = a.AfaBeginn.Date > von ? a.AfaBeginn.Date : von;
            var ende   = nachAbgang && a.AbgangDatum!.Value.Date < bis ? a.AbgangDatum.Value.Date : bis;
            // Counts calendar months inclusively and ignores the day: 2026-03-15 to 2026-12-31
            // gives 10.
            var monatBis = Monate(anfang, ende);
            // Remaining useful life at the start point. Example: life 36 months, AfA start
            // 2024-07-01, period start 2026-01-01 gives 18 months elapsed and 18 remaining. The
            // value can be zero or negative once the life has run out.
            var monateInsgesamt = a.NutzungsdauerMonate - Monatsabstand(a.AfaBeginn, anfang);
            if (verfahren is AveuerVerfahren.Linear or AveuerVerfahren.Degressiv)
            {
                if (a.NutzungsdauerMonate <= 0)
                    AnlageFehler("AveuerNutzungsdauer", "Für das gewählte Verfahren eine positive Nutzungsdauer in Monaten angeben.");
                // Linear and switched-degressive AfA cannot take more months than remain.
                // Degressive AfA without a switch is not capped here.
                if (verfahren == AveuerVerfahren.Linear || a.WechselZuLinearJahr is not null)
                    monatBis = Math.Max(0, Math.Min(monatBis, monateInsgesamt));
            }

            switch (verfahren)
            {
                case AveuerVerfahren.Linear:
                    // After earlier special AfA and past its five-year window, the remaining book
                    // value is spread over the remaining life instead of using the original basis.
                    var nurBisachtesJahr = a.VorjahresSonderAfa > 0 && 2026 > a.Anschaffungsdatum.Year + 4;
                    // Example: basis 12,000, life 60 months and 12 months in the period give
                    // 2,400.
                    z.Afa = nurBisachtesJahr && monateInsgesamt > 0
                        ? Rund(verfugbar * monatBis / monateInsgesamt)
                        : a.NutzungsdauerMonate > 0
                            ? Rund(afaBasis * monatBis / a.NutzungsdauerMonate)
                            : 0;
                    // In the last period of the life, a result within one cent of the remainder is
                    // replaced by the exact remainder. The asset then ends at zero instead of
                    // keeping a rounding cent.
                    if (monateInsgesamt > 0 &&
                        monatBis == monateInsgesamt &&
                        Math.Abs(verfugbar - z.SonderAfa - z.Afa) <= 0.01m)
                        z.Afa = Math.Max(0, verfugbar - z.SonderAfa);
                    else if (monateInsgesamt <= 0 && verfugbar - z.SonderAfa > 0)
                        AnlageFehler("AveuerLinearRestwert", "Nach Ablauf der linearen Nutzungsdauer verbleibt ein ungeklärter Buchwert. Historischen Verlauf prüfen.");
                    break;

                case AveuerVerfahren.Degressiv:
                    if (!Beweglich(a.Klasse))
                        AnlageFehler("AveuerDegressionKlasse", "Klassische Degression nach §7 Abs. 2 nur für bewegliche abnutzbare Wirtschaftsgüter.");
                    // A missing window yields (0, 0), which blocks as an invalid rate.
                    var (prozentsatz, hoechstsatz) = Degressionsfenster.Fuer(a.Anschaffungsdatum) ?? (0m, 0m);
                    // The highest allowed rate is the lower of hoechstsatz and prozentsatz × 1200
                    // / life months. Example: prozentsatz 3 with a 120-month life gives 30, then
                    // capped by hoechstsatz.
                    var prozentMax = a.NutzungsdauerMonate > 0
                        ? Math.Min(hoechstsatz, prozentsatz * 1200m / a.NutzungsdauerMonate)
                        : 0m;
                    if (prozentsatz == 0 || a.DegressiverSatzProzent is null or <= 0 || a.DegressiverSatzProzent > prozentMax)
                        AnlageFehler("AveuerDegressionSatz", "Satz/Anschaffungsfenster passen nicht: 2020–2022 höchstens 2,5-fach/25 %, April–Dezember 2024 2-fach/20 %, Juli 2025–2027 3-fach/30 %.");
                    if (a.WechselZuLinearJahr is { } wechsel && (wechsel < a.Anschaffungsdatum.Year || wechsel > 2026))
                        AnlageFehler("AveuerDegressionWechsel", "Wechseljahr muss zwischen Anschaffung und 2026 liegen. Ein zukünftiger Wechsel ist keine aktuelle Wahl.");
                    if (a.WechselZuLinearJahr is not null)
                    {
                        // After a switch, the remaining book value is spread linearly over the
                        // remaining life.
                        z.Afa = monateInsgesamt > 0 ? Rund(verfugbar * monatBis / monateInsgesamt) : 0;
                        if (monateInsgesamt <= 0 && verfugbar - z.SonderAfa > 0)
                            AnlageFehler("AveuerLinearRestwert", "Nach dem Wechsel zur linearen AfA ist die Restnutzungsdauer abgelaufen, aber ein ungeklärter Buchwert vorhanden. Historischen Verlauf prüfen; kein Rückwechsel zur Degression.");
                    }
                    else if (monateInsgesamt > 0 && monateInsgesamt <= monatBis)
                        z.Afa = Math.Max(0, verfugbar - z.SonderAfa);
                    else
                    {
                        // Declining balance on the available book value, pro rata by months.
                        // Example: 10,000 at 25 % gives 2,500 for 12 months and 1,250 for 6. When
                        // the remaining life ends within the period, the whole remainder is
                        // written off instead.
                        z.Afa = Rund(verfugbar *
                            (a.DegressiverSatzProzent ?? 0) / 100 * monatBis / 12);
                    }
                    break;

                case AveuerVerfahren.ElektrofahrzeugStaffel:
                    // The electric scale requires the vehicle class, the pure-electric flag, a
                    // qualifying acquisition date and no special AfA.
                    if (a.Klasse != AveuerAnlagenklasse.Kraftfahrzeuge || !a.ReinesElektrofahrzeug || !ElektrofahrzeugStaffel.Gilt(a.Anschaffungsdatum) ||
                        a.SonderAfa != 0 || a.VorjahresSonderAfa != 0)
                        AnlageFehler("AveuerElektroVoraussetzungen", "§7 Abs. 2a erfordert ein reines E-Fahrzeug, Anschaffung Juli 2025–2027 und keine Sonder-AfA daneben.");
                    if (a.AbgangDatum is not null || a.WechselZuLinearJahr is not null)
                        AnlageFehler("AveuerElektroSonderfall", "Abgang/Methodenwechsel bei E-Fahrzeug-Staffel braucht eine gesondert geprüfte Jahres-Einzelberechnung.");
                    var stufen = ElektrofahrzeugStaffel.Saetze;
                    // The index is 0 for an acquisition in 2026. The last scale step writes off
                    // whatever book value remains, earlier steps apply their percentage to the
                    // basis, and an index outside the scale gives 0.
                    var jahresIndex = 2026 - a.Anschaffungsdatum.Year;
                    z.Afa = jahresIndex == stufen.Count - 1
                        ? Math.Max(0, verfugbar)
                        : jahresIndex >= 0 && jahresIndex < stufen.Count
                            ? Rund(afaBasis * stufen[jahresIndex] / 100)
                            : 0;
                    break;

                case AveuerVerfahren.DigitalEinjaehrig:
                    if (a.Klasse is not AveuerAnlagenklasse.Immateriell
                                 and not AveuerAnlagenklasse.Bueroausstattung and not AveuerAnlagenklasse.AndereBewegliche)
                        AnlageFehler("AveuerDigitalKlasse", "Digitale Einjahres-AfA benötigt qualifizierte Hardware/Software in passender Anlagenklasse.");
                    // The whole remaining book value less special AfA goes into the period when
                    // the AfA starts on or before the period end.
                    z.Afa = a.AfaBeginn.Date <= bis
                        ? Math.Max(0, verfugbar - z.SonderAfa)
                        : 0;
                    break;

                case AveuerVerfahren.LeistungsAfa:
                    if (!Beweglich(a.Klasse) || a.Gesamtleistung <= 0 || a.Jahresleistung < 0 || a.Jahresleistung > a.Gesamtleistung)
                        AnlageFehler("AveuerLeistung", "Leistungs-AfA benötigt belegte Jahresleistung, positive Gesamtleistung und wirtschaftlich gerechtfertigte bewegliche Anlage.");
                    // AfA follows output: basis × annual / total output, e.g. 20,000 × 5,000 /
                    // 100,000 = 1,000.
                    z.Afa = a.Gesamtleistung > 0 ? Rund(afaBasis * a.Jahresleistung / a.Gesamtleistung) : 0;
                    break;

                case AveuerVerfahren.Gwg:
                    // GWG is written off fully only in the acquisition period. Older GWG cards get
                    // 0 and must already stand at 0.
                    z.Afa = neuzugang ? Math.Max(0, verfugbar) : 0;
                    break;

                case AveuerVerfahren.Sammelposten:
                    // Pool ages run from index 0 (acquired in 2026) to 4. Outside that range the
                    // pool must already be dissolved.
                    var jahresIndex5 = 2026 - a.Anschaffungsdatum.Year;
                    if (jahresIndex5 < 0 || jahresIndex5 > 4)
                    {
                        if ((a.BuchwertAnfang ?? 0) != 0) AnlageFehler("AveuerPoolAlter", "Ein älterer Pool muss vollständig aufgelöst sein.");
                        z.Afa = 0;
                    }
                    else
                    {
                        // Each year takes one fifth of the card's basis, and the fifth year takes
                        // the remaining value. Rounding across all cards of one year is settled
                        // after the loop.
                        z.Afa = jahresIndex5 == 4 ? verfugbar : Rund(afaBasis / 5m);
                    }
                    break;
            }
            }

            // When both are set and differ, the card blocks, because only one annual special
            // amount may be documented.
            if (a.SonderAfa != 0 && a.Verfahren == AveuerVerfahren.GepruefteEinzelberechnung &&
                a.ManuelleSonderAfa is { } manSonder && manSonder != a.SonderAfa)
                AnlageFehler("AveuerSonderDoppelt", "Laufende Sonder-AfA und manuelle Sonder-AfA widersprechen sich; genau einen Jahresbetrag dokumentieren.");
            if (NichtAbnutzbar(a.Klasse) && (z.Afa != 0 || z.SonderAfa != 0))
                AnlageFehler("AveuerNichtAbnutzbarAfa", "Nicht abnutzbare Anlagen dürfen keine AfA oder Sonder-AfA tragen; eine Wertkorrektur gesondert rechtlich einordnen.");
            // Example: special AfA of 600 on an available 500 blocks.
            if (z.SonderAfa > verfugbar) AnlageFehler("AveuerSonderBuchwert", "Sonder-AfA übersteigt den verfügbaren Buchwert.");
            if (z.Afa < 0 || z.SonderAfa < 0) AnlageFehler("AveuerNegativeAfa", "AfA und Sonder-AfA dürfen nicht negativ sein.");
            // Geprüfte manuelle AfA wird nicht wie die Regel-AfA gegen den
            // rechnerischen Buchwert begrenzt; eine Überschreitung sperrt.
            if (a.Verfahren == AveuerVerfahren.GepruefteEinzelberechnung &&
                z.Afa + z.SonderAfa > verfugbar)
                AnlageFehler("AveuerAfaBuchwert", "Geprüfte AfA/Sonder-AfA übersteigen den verfügbaren Buchwert.");
            else
                z.Afa = Math.Min(z.Afa, Math.Max(0, verfugbar - z.SonderAfa));

            // Vorschau private Nutzungseinlage: identischer AfA-Basisbetrag.
            if (steuer is not null && regAnlage?.Methode == AfaMethode.Linear &&
                steuer.Jahre?.SingleOrDefault(x => x.Jahr == 2026) is { Bewertung: AnlageNutzungsbewertung.Normal } nutzungsjahr &&
                nutzungsjahr.AbschreibungGesamt != z.Afa + z.SonderAfa)
                AnlageFehler("AveuerNutzungsAfa", "Die AfA in der Privatnutzungsberechnung weicht von der AVEÜR-Jahres-AfA einschließlich Sonder-AfA ab. Nutzungsberechnung abgleichen.");

            // Enum values are checked because the work state may carry any integer value.
            if (!Enum.IsDefined(a.Abgangsart)) AnlageFehler("AveuerAbgangsart", "Unbekannte Abgangsart.");
            // Any disposal date, proceeds, withdrawal value or inflow date requires an explicit
            // disposal kind.
            if (a.Abgangsart == AveuerAbgangsart.Keine && (a.AbgangDatum is not null ||
                a.ErloesNetto is not null || a.Entnahmewert is not null || a.ZuflussDatum is not null))
                AnlageFehler("AveuerAbgangUngeklaert", "Register meldet einen Abgang oder Erlös; Verkauf, Entnahme oder Verschrottung ausdrücklich auswählen.");

            if (a.Abgangsart != AveuerAbgangsart.Keine)
            {
                // The disposal date must not lie before acquisition, and a payment or valuation
                // proof is required.
                if (a.AbgangDatum is null || a.AbgangDatum < a.Anschaffungsdatum || string.IsNullOrWhiteSpace(a.ZahlungsOderBewertungsnachweis))
                    AnlageFehler("AveuerAbgangNachweis", "Abgangsdatum und Zahlungs-/Bewertungs-/Verschrottungsnachweis fehlen oder sind widersprüchlich.");
                // Part and instalment cases need an explicit book-value deduction. For depreciable
                // assets they also need the checked individual method with manual AfA.
                if (a.TeilOderRatenfall && (a.ManuellerSteuerlicherAbgang is null ||
                    (!NichtAbnutzbar(a.Klasse) &&
                     (a.Verfahren != AveuerVerfahren.GepruefteEinzelberechnung ||
                      a.ManuelleAfa is null))))
                    AnlageFehler("AveuerTeilRatenfall", "Teilabgänge/Ratenfälle benötigen einen begründeten ausdrücklich bezifferten steuerlichen Jahres-Buchwertabzug; bei abnutzbaren Gütern auch die geprüfte Gesamtjahres-AfA im Einzelverfahren.");
                if (a.Abgangsart == AveuerAbgangsart.Verkauf)
                {
                    // A payment dated before the disposal is accepted only as a documented part or
                    // instalment case with an explicit deduction.
                    if (a.ZuflussDatum is { } zu0 && a.AbgangDatum is { } abgang0 && zu0.Date < abgang0.Date && (!a.TeilOderRatenfall || a.ManuellerSteuerlicherAbgang is null))
                        AnlageFehler("AveuerVorauszufluss", "Zahlung vor Abgang: Veräußerungsbezug prüfen und einen belegten Teil-/Ratenfall mit ausdrücklich beziffertem Jahres-Kostenabzug erfassen; keine automatische Vollabsetzung bei Anzahlung.");
                    if (a.ErloesNetto is null || a.ErloesUmsatzsteuer is null || a.ZuflussDatum is null)
                        AnlageFehler("AveuerVerkaufZufluss", "Verkaufserlös netto, USt (auch 0) und Zuflussdatum ausdrücklich erfassen. Mehrere Zahlungen über geprüfte Jahresentscheidung abgleichen.");
                    // Sale proceeds count only when the inflow date lies in the period, and they
                    // are scaled by ownership.
                    if (a.ZuflussDatum is { } zu && zu.Date >= von && zu.Date <= bis)
                    {
                        z.ErloesNetto = Rund((a.ErloesNetto ?? 0) * oss);
                        z.ErloesUmsatzsteuer = Rund((a.ErloesUmsatzsteuer ?? 0) * oss);
                    }
                }
                else if (a.Abgangsart == AveuerAbgangsart.Privatentnahme)
                {
                    if (a.Entnahmewert is null || a.ErloesUmsatzsteuer is null)
                        AnlageFehler("AveuerEntnahmewert", "Teilwert/Entnahmewert und gesondert geprüfte Umsatzsteuer (auch 0) ausdrücklich erfassen.");
                    // A withdrawal counts with its value in the period that contains the
                    // withdrawal date.
                    if (nachAbgang)
                    {
                        z.ErloesNetto = Rund((a.Entnahmewert ?? 0) * oss);
                        z.ErloesUmsatzsteuer = Rund((a.ErloesUmsatzsteuer ?? 0) * oss);
                    }
                }
                else if ((a.ErloesNetto ?? 0) != 0 || (a.Entnahmewert ?? 0) != 0)
                    AnlageFehler("AveuerVerschrottungErloes", "Ein Erlös erfordert Verkauf/Verwertung statt reiner Verschrottung.");
                // Decides whether the disposal counts for this year. For sold non-depreciable
                // assets the inflow date decides; otherwise the disposal date does.
                var abgangImJahr = NichtAbnutzbar(a.Klasse) && a.Abgangsart == AveuerAbgangsart.Verkauf
                    ? a.ZuflussDatum is { } anErlos && anErlos.Date >= von && anErlos.Date <= bis
                    : nachAbgang;
                // Instalment sales follow the inflow date of the instalment instead.
                if (ratenfall && a.Abgangsart == AveuerAbgangsart.Verkauf)
                    abgangImJahr = a.ZuflussDatum is { } rate && rate.Date >= von && rate.Date <= bis;

                // Ratenerlös und Steuerabzug sind nur insoweit identisch, wie
                // sie durch den jeweils zugeflossenen Kaufpreisteil realisiert
                // sind. Der Ratenwahl-Betrag darf daher höchstens der aktuellen
                // belegten Rate entsprechen. Ein laufender Buchwertrest kann
                // nicht aus einer pauschalen Kaufpreisquote hergeleitet werden.
                if (ratenfall && a.Abgangsart == AveuerAbgangsart.Verkauf &&
                    Rund((a.ManuellerSteuerlicherAbgang ?? 0) * oss) > z.ErloesNetto)
                    AnlageFehler("AveuerRatenKostenhoehe", "Ratenwahl nach R 4.5 Abs. 5: Jahres-Kostenabzug höchstens aktuelle belegte Netto-Kaufpreisrate und verbleibende Anschaffungskosten; keine pauschale Kaufpreisquote.");

                // Scrapping a non-depreciable asset needs an explicit manual deduction.
                if (a.Abgangsart == AveuerAbgangsart.Verschrottung &&
                    NichtAbnutzbar(a.Klasse) && a.ManuellerSteuerlicherAbgang is null)
                    AnlageFehler("AveuerNichtAbnutzbarVerlust", "Verlust/Verschrottung nicht abnutzbaren Vermögens benötigt eine begründete steuerliche Einzelentscheidung.");

                // The deduction is the manual value scaled by ownership, or else the book value
                // left after AfA and special AfA. Example: available 3,000 and AfA 500 with no
                // manual value give 2,500 and an end value of 0. Cards still handled as pool get
                // no deduction.
                if (verfahren != AveuerVerfahren.Sammelposten && abgangImJahr)
                    z.Abgang = a.ManuellerSteuerlicherAbgang is { } manuell
                        ? Rund(manuell * oss)
                        : Math.Max(0, verfugbar - z.Afa - z.SonderAfa);
                else if (a.ManuellerSteuerlicherAbgang is { } manAb && manAb != 0)
                    AnlageFehler("AveuerAbgangszeitpunkt",
                        "Ein manueller Buchwertabzug passt nicht zum steuerlichen Abgangszeitpunkt; Poolabgänge mindern den Pool nicht.");
            }
            else if (a.ManuellerSteuerlicherAbgang is { } manuellerOhneAbgang && manuellerOhneAbgang != 0)
                AnlageFehler("AveuerAbgangOhneVorgang", "Buchwertabzug ohne Abgangsvorgang.");

            // End value is opening plus addition, less AfA, special AfA and disposal.
            z.BuchwertEnde = verfugbar - z.Afa - z.SonderAfa - z.Abgang;
            if (z.BuchwertEnde < 0) AnlageFehler("AveuerAbgangBuchwert", "Abgang und Abschreibungen übersteigen den verfügbaren Buchwert.");
            // For partial-income financial assets, the full book value disposal is reported. A
            // confirmation flag is required, and a non-blocking hint is always added.
            if (a.Klasse == AveuerAnlagenklasse.FinanzanlagenTeileinkuenfte && z.Abgang != 0)
            {
                if (!a.FinanzTeilabzugGeprueft) AnlageFehler("AveuerFinanzTeilabzug", "Teileinkünfteverfahren: den anschließenden Teilabzug außerhalb der AVEÜR ausdrücklich prüfen und in der EÜR berücksichtigen.");
                AnlageHinweis("AveuerFinanzTeilabzugHinweis", "Die AVEÜR weist den vollen Buchwertabgang aus. Erforderliche nicht abziehbare Anteile/Gewinnkorrekturen in der EÜR gesondert belegen.");
            }

            // Builds a readable calculation trail on the result, with amounts in German number
            // format.
            z.Rechenweg = $"{a.Verfahren}; Abgangsfall {a.Abgangsfall}; Klasse {a.Klasse}; Eigentumszuordnung {a.Zuordnung} ({a.EigentumsanteilProzent.ToString(CultureInfo.InvariantCulture)} %). " +
                          $"Anfang {Geld(z.BuchwertAnfang)} + Zugang {Geld(z.Zugang)} − AfA {Geld(z.Afa)} − Sonder-AfA {Geld(z.SonderAfa)} − Abgang {Geld(z.Abgang)} = Ende {Geld(z.BuchwertEnde)}. " +
                          $"Erlös/Entnahme netto {Geld(z.ErloesNetto)}, USt {Geld(z.ErloesUmsatzsteuer)}. {a.Pruefvermerk} {a.ZahlungsOderBewertungsnachweis}";

            // Any blocking note since this card started cancels all its field amounts, including
            // investment-deduction entries already added. The card stays in r.Anlagen.
            if (r.Hinweise.Skip(anz).Any(h => h.Sperrend)) { z.Feldbeitraege.Clear(); continue; }
            // GWG cards report only their AfA, in one field, and not in the class rows.
            if (verfahren == AveuerVerfahren.Gwg) Add(z, "E26_037_132", z.Afa);
            else if (verfahren == AveuerVerfahren.Sammelposten)
            {
                // The pool row is chosen by age. Index 0 reports addition and AfA; older pools
                // report historical cost, opening value and AfA.
                var j = 2026 - a.Anschaffungsdatum.Year;
                if (j >= 0 && j <= 4)
                {
                    // Only pool cards that passed every check join the joint reconciliation.
                    poolSammlung.Add((a, z, j, afaBasis));
                    var felder = PoolFelder[j];
                    if (j == 0) { Add(z, felder[0], z.Zugang); Add(z, felder[1], z.Afa); }
                    else { Add(z, felder[0], z.HistorischeAnschaffungskosten); Add(z, felder[1], z.BuchwertAnfang); Add(z, felder[2], z.Afa); }
                }
            }
            else if (Felder.TryGetValue(a.Klasse, out var arr))
            {
                // The order matches the six columns of each Felder row. Null columns have no form
                // field and are skipped.
                var beiträge = new[] { z.HistorischeAnschaffungskosten, z.BuchwertAnfang, z.Zugang, z.SonderAfa, z.Afa, z.Abgang };
                for (var i = 0; i < arr.Length; i++) if (arr[i] is not null) Add(z, arr[i]!, beiträge[i]);
                // Special current assets also report the disposal in an extra field.
                if (a.Klasse == AveuerAnlagenklasse.BesonderesUmlaufvermoegen) Add(z, "E26_029_100", z.Abgang);
            }
            if (z.ErloesNetto != 0)
            {
                // Net proceeds go to one default field. Special current assets use the withdrawal
                // field or one of three explicitly chosen income fields; any other choice blocks
                // and drops the card.
                var ziel = "E26_019_102";
                if (a.Klasse == AveuerAnlagenklasse.BesonderesUmlaufvermoegen)
                {
                    if (a.Abgangsart == AveuerAbgangsart.Privatentnahme) ziel = "E26_021_108";
                    else if (a.EinnahmenZielfeldId is "E26_012_111" or "E26_015_112" or "E26_016_103") ziel = a.EinnahmenZielfeldId;
                    else { AnlageFehler("AveuerUmlaufEinnahme", "Umlaufvermögen: passende gewöhnliche Einnahmenkategorie EÜR12,15 oder16 auswählen; kein Anlageveräußerungserlös EÜR19."); z.Feldbeitraege.Clear(); continue; }
                }
                Add(z, ziel, z.ErloesNetto);
            }
            // VAT on proceeds goes to its own field for every class.
            if (z.ErloesUmsatzsteuer != 0) Add(z, "E26_017_140", z.ErloesUmsatzsteuer);
            // A withdrawal in the period also reports net value plus VAT in a separate field.
            if (a.Abgangsart == AveuerAbgangsart.Privatentnahme && nachAbgang) Add(z, "E26_107_122", z.ErloesNetto + z.ErloesUmsatzsteuer);
            // Card amounts are added into the overall totals, so a field shared by several cards
            // sums up.
            foreach (var alt in z.Feldbeitraege) r.Feldbeitraege[alt.Key] = r.Feldbeitraege.GetValueOrDefault(alt.Key) + alt.Value;
        }

        // Pool cards of the same acquisition year form one pool. The yearly fifth is computed on
        // the sum of their bases, and the rounding difference is booked on the last card.
        foreach (var gruppe in poolSammlung.GroupBy(p => p.jahr))
        {
            var jahresBasis = gruppe.Sum(p => p.basis);
            var urspruenglich = Rund(jahresBasis / 5m);
            var verbraucht = gruppe.Sum(p => p.z.BuchwertAnfang);
            var jahr = gruppe.Key;
            // For an older pool, the openings must equal the joint basis less j joint fifths.
            // Example: bases 400 and 600.03 give 1,000.03 and a fifth of 200.01, so at j = 2 the
            // openings must total 600.01.
            if (jahr > 0 && verbraucht != jahresBasis - urspruenglich * jahr)
                Err("AveuerPoolAnfang",
                    $"Pool {2026 - jahr}: Anfangsbuchwert {Geld(verbraucht)} stimmt nicht mit der gemeinsamen Fünftelauflösung {Geld(jahresBasis - urspruenglich * jahr)} überein.");
            // In the fifth year the whole joint opening value is released; otherwise one joint
            // fifth.
            var normaleAfa = jahr == 4 ? verbraucht : urspruenglich;
            var summeAfa = gruppe.Sum(p => p.z.Afa);
            // Example: two new cards with bases 333.33 and 333.34 each get 66.67, together 133.34.
            // The joint fifth of 666.67 is 133.33, so the last card gets −0.01.
            var abweichung = normaleAfa - summeAfa;
            var letzter = gruppe.Last().z;
            var feldId = PoolFelder[jahr][jahr == 0 ? 1 : 2];
            // The difference is applied to the card's AfA, end value, card field and total field
            // together, so all of them stay consistent. The field keys already exist because the
            // pool branch always added them.
            letzter.Afa += abweichung;
            letzter.BuchwertEnde -= abweichung;
            var lokalesFeld = letzter.Feldbeitraege;
            lokalesFeld[feldId] = lokalesFeld[feldId] + abweichung;
            var globalesFeld = r.Feldbeitraege;
            globalesFeld[feldId] = globalesFeld[feldId] + abweichung;
            letzter.Rechenweg += $" Gemeinsamer Pool {2026 - jahr}: Basis {Geld(jahresBasis)}, Jahresauflösung {Geld(normaleAfa)}; Rundungsausgleich dieser Karte {Geld(abweichung)}, endgültige Karten-AfA {Geld(letzter.Afa)}, Ende {Geld(letzter.BuchwertEnde)}.";
        }

        // Vehicle flag: takes included vehicle cards acquired by the period end that were not
        // disposed before the period, or that are part-disposal cases.
        var kfz = s.Anlagen
            .Where(a => a is not null && !a.NichtImJahrEnthalten && a.Klasse == AveuerAnlagenklasse.Kraftfahrzeuge &&
                        a.Anschaffungsdatum.Date <= bis &&
                        (a.AbgangDatum is null || a.AbgangDatum.Value.Date >= von ||
                         (a.TeilOderRatenfall && a.Abgangsfall == AveuerAbgangsfall.Teilabgang)))
            .ToList();
        // Set only when such vehicles exist: 1 if any is electric or a plug-in hybrid, else 2. The
        // value is assigned, not added.
        if (kfz.Count > 0)
            r.Feldbeitraege["AV26_047_407"] = kfz.Any(a => a.ElektroOderPlugInHybrid || a.ReinesElektrofahrzeug) ? 1m : 2m;

        return r;
    }

    /// <summary>
    /// Movable classes are vehicles, office equipment and other movables. They are the eligibility
    /// test for GWG, pool, special AfA, degressive AfA and output-based AfA.
    /// </summary>
    private static bool Beweglich(AveuerAnlagenklasse k) => k is AveuerAnlagenklasse.Kraftfahrzeuge
        or AveuerAnlagenklasse.Bueroausstattung or AveuerAnlagenklasse.AndereBewegliche;
    /// <summary>
    /// Classes without automatic depreciation: land, study-room land, both financial asset classes
    /// and special current assets.
    /// </summary>
    private static bool NichtAbnutzbar(AveuerAnlagenklasse k) => k is AveuerAnlagenklasse.GrundUndBoden
        or AveuerAnlagenklasse.ArbeitszimmerBoden or AveuerAnlagenklasse.FinanzanlagenTeileinkuenfte
        or AveuerAnlagenklasse.AndereFinanzanlagen or AveuerAnlagenklasse.BesonderesUmlaufvermoegen;
    /// <summary>
    /// Whole months from a to b, ignoring days and floored at 0: 2024-07-01 to 2026-01-01 gives 18.
    /// </summary>
    private static int Monatsabstand(DateTime a, DateTime b) => Math.Max(0, (b.Year - a.Year) * 12 + b.Month - a.Month);
    /// <summary>
    /// Inclusive count of calendar months touched, or 0 when b lies before a: January to December
    /// gives 12.
    /// </summary>
    private static int Monate(DateTime a, DateTime b) => b < a ? 0 : (b.Year - a.Year) * 12 + b.Month - a.Month + 1;
    /// <summary>
    /// Rounds to cents with midpoints away from zero: 0.125 gives 0.13 and −0.125 gives −0.13.
    /// </summary>
    private static decimal Rund(decimal x) => Math.Round(x, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Example: 1234.5 gives 1.234,50 EUR.
    /// </summary>
    private static string Geld(decimal x) => x.ToString("N2", CultureInfo.GetCultureInfo("de-DE")) + " EUR";
    /// <summary>
    /// Adds to an existing field amount, or starts from 0.
    /// </summary>
    private static void Add(AveuerAnlagenErgebnis2026 z, string id, decimal b)
        => z.Feldbeitraege[id] = z.Feldbeitraege.GetValueOrDefault(id) + b;
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 bytes, 64 characters long. AusRegister and Berechnen must
    /// both use it for the stored fingerprint to match.
    /// </summary>
    public static string Hash(string json)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));

	/// <summary>
	/// Form field IDs per asset class in six columns: historical cost, opening value, addition,
	/// special AfA, AfA, disposal. Null means the class has no field for that column. Classes
	/// missing here, such as Ungeklaert, fail the class check.
	/// </summary>
	private static readonly Dictionary<AveuerAnlagenklasse, string[]> Felder = new()
	{
	    [AveuerAnlagenklasse.GrundUndBoden] = ["AV26_004_100","AV26_005_101","AV26_006_102",null,null,"AV26_007_105"],
	    [AveuerAnlagenklasse.Gebaeude] = ["AV26_009_110","AV26_010_111","AV26_011_112","AV26_012_113","AV26_013_114","AV26_014_115"],
	    [AveuerAnlagenklasse.AndereGrundstuecke] = ["AV26_016_120","AV26_017_121","AV26_018_122",null,"AV26_019_124","AV26_020_125"],
	    [AveuerAnlagenklasse.ArbeitszimmerBoden] = ["AV26_023_200","AV26_024_201","AV26_025_202",null,null,"AV26_026_205"],
	    [AveuerAnlagenklasse.ArbeitszimmerGebaeude] = ["AV26_028_210","AV26_029_211","AV26_030_212",null,"AV26_031_214","AV26_032_215"],
	    [AveuerAnlagenklasse.Immateriell] = ["AV26_034_320","AV26_035_321","AV26_036_322",null,"AV26_037_324","AV26_038_325"],
	    [AveuerAnlagenklasse.Kraftfahrzeuge] = ["AV26_040_400","AV26_041_401","AV26_042_402","AV26_043_403","AV26_044_404","AV26_045_405"],
	    [AveuerAnlagenklasse.Bueroausstattung] = ["AV26_048_410","AV26_049_411","AV26_050_412","AV26_051_413","AV26_052_414","AV26_053_415"],
	    [AveuerAnlagenklasse.AndereBewegliche] = ["AV26_055_420","AV26_056_421","AV26_057_422","AV26_058_423","AV26_059_424","AV26_060_425"],
	    [AveuerAnlagenklasse.FinanzanlagenTeileinkuenfte] = ["AV26_083_500","AV26_084_501","AV26_085_502",null,null,"AV26_086_505"],
	    [AveuerAnlagenklasse.AndereFinanzanlagen] = ["AV26_088_510","AV26_089_511","AV26_090_512",null,null,"AV26_091_515"],
	    [AveuerAnlagenklasse.BesonderesUmlaufvermoegen] = ["AV26_093_600",null,"AV26_094_602",null,null,"AV26_095_605"],
	};
	/// <summary>
	/// Pool rows by age index 0 to 4. The first row holds addition and AfA; the others hold
	/// historical cost, opening value and AfA. VerwalteteFeldIds is declared after both tables, so
	/// their static initializers run before it reads them.
	/// </summary>
	private static readonly string[][] PoolFelder =
	[
	    ["AV26_064_432","AV26_065_434"],
	    ["AV26_067_440","AV26_068_441","AV26_069_444"],
	    ["AV26_071_450","AV26_072_451","AV26_073_454"],
	    ["AV26_075_460","AV26_076_461","AV26_077_464"],
	    ["AV26_079_470","AV26_080_471","AV26_081_474"]
	];

    /// <summary>Die von Anlagen-/Pool-/Kfz-Zeilen verwalteten Felder.</summary>
    public static IReadOnlySet<string> VerwalteteFeldIds { get; } = new HashSet<string>(
        Felder.Values.SelectMany(x => x).Where(x => x is not null).Select(x => x!)
        .Concat(PoolFelder.SelectMany(x => x))
        .Append("AV26_047_407"),
        StringComparer.Ordinal);
}
