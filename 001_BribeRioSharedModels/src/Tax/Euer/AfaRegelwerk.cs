/*
 * Holds a set of depreciation rules, each with a rule id and a validity running from a start day
 * to an optional end day, and picks the rule that applies on a given day. The constructor drops
 * null entries and entries with a blank id, and every lookup works on that filtered list.
 * ZumStichtag does the resolving, and WertZumStichtag and AlleZumStichtag build on it. The static
 * factories build fixed rule lists. Fassung4 starts from AusAuftrag and replaces four rule ids
 * with dated entries taken from other tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer
{
    public sealed class AfaRegelwerk
    {
        public const string QuelleAuftrag = "Auftrag vom 26.08.2026";
        public const string QuelleBauplanAnlagen = "Bauplan Anlagen vom 15.11.2026";

        private readonly List<AfaRegel> _regeln;
        private string? _fingerabdruck;

        public AfaRegelwerk(IEnumerable<AfaRegel> regeln)
        {
            // A null sequence gives an empty rule set instead of an exception. ToList takes a
            // filtered copy here, so later changes to the caller's sequence do not reach this
            // instance.
            _regeln = (regeln ?? Enumerable.Empty<AfaRegel>())
                .Where(r => r is not null && !string.IsNullOrWhiteSpace(r.RegelId))
                .ToList();
        }


        /// <summary>
        /// Read-only view over the filtered list, in the order the rules were given.
        /// </summary>
        public IReadOnlyList<AfaRegel> Alle => _regeln.AsReadOnly();


        /// <summary>
        /// Computed on first read and cached, which relies on no member of this class changing the
        /// list after construction.
        /// </summary>
        public string Fingerabdruck => _fingerabdruck ??= AfaRegelFingerabdruck.Bilde(_regeln);

        /// <summary>
        /// Returns a new rule set without the rules whose start day lies after the horizon day. End
        /// days are not checked, so rules that have already expired stay in.
        /// </summary>
        public AfaRegelwerk BisHorizont(DateTime horizont)
        {
            var tag = horizont.Date;
            return new AfaRegelwerk(_regeln.Where(r => r.GueltigVon.Date <= tag));
        }


        /// <summary>
        /// Finds the one rule with this id, compared case-insensitively, that is in force on the
        /// given day, with both bounds inclusive. Returns null for a blank id, a missing day, no
        /// match or an ambiguous match.
        /// </summary>
        public AfaRegel? ZumStichtag(string regelId, DateTime? stichtag)
        {
            if (string.IsNullOrWhiteSpace(regelId) || stichtag is null)
            {
                return null;
            }

            // Only the calendar day counts, since the time of day is dropped from the query and
            // from both bounds. A rule ending on day D therefore still applies at 23:59 on D.
            var tag = stichtag.Value.Date;
            var treffer = _regeln
                .Where(r => string.Equals(r.RegelId, regelId, StringComparison.OrdinalIgnoreCase))
                .Where(r => r.GueltigVon.Date <= tag)
                .Where(r => r.GueltigBis is null || r.GueltigBis.Value.Date >= tag)
                .OrderByDescending(r => r.GueltigVon)
                .ToList();

            if (treffer.Count == 0)
            {
                return null;
            }

            // The match with the newest start day wins. If several matches share that start day
            // and their fingerprint lines differ, no choice is made; copies with identical lines
            // count once. Example: two entries for one id starting on the same day with values 800
            // and 1000 give null, while two identical entries give the first.
            var bester = treffer[0];
            var gleichstark = treffer
                .Where(r => r.GueltigVon.Date == bester.GueltigVon.Date)
                .Select(AfaRegelFingerabdruck.Zeile)
                .Distinct(StringComparer.Ordinal)
                .Count();

            return gleichstark > 1 ? null : bester;
        }


        /// <summary>
        /// Null both when no rule resolves and when the resolved rule carries no value, as several
        /// AusAuftrag entries do; callers cannot tell the two cases apart here.
        /// </summary>
        public decimal? WertZumStichtag(string regelId, DateTime? stichtag) => ZumStichtag(regelId, stichtag)?.Wert;


        public IReadOnlyList<AfaRegel> AlleZumStichtag(DateTime? stichtag)
        {
            if (stichtag is null)
            {
                return Array.Empty<AfaRegel>();
            }

            // Resolves each distinct id once and drops ids whose rule is missing or ambiguous on
            // that day. The result is sorted ordinally by id.
            return _regeln
                .Select(r => r.RegelId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(id => ZumStichtag(id, stichtag))
                .Where(r => r is not null)
                .Select(r => r!)
                .OrderBy(r => r.RegelId, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Most entries are open-ended from DateTime.MinValue, so they apply on any day. An entry
        /// with a null value records that a rule exists but has no number.
        /// </summary>
        public static AfaRegelwerk AusAuftrag()
        {
            return new AfaRegelwerk(new[]
            {
                new AfaRegel { RegelId = "AFA-GWG-GRENZE", Bezeichnung = "GWG-Grenze", Wert = 800m, Rechtsgrundlage = "§ 6 Abs. 2 EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
                new AfaRegel { RegelId = "AFA-GWG-AUFZEICHNUNGSGRENZE", Bezeichnung = "GWG-Aufzeichnungsgrenze", Wert = null, Rechtsgrundlage = "§ 6 Abs. 2 Satz 4 EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
                new AfaRegel { RegelId = "AFA-SAMMELPOSTEN-UNTERGRENZE", Bezeichnung = "Sammelposten-Untergrenze", Wert = 250m, Rechtsgrundlage = "§ 6 Abs. 2a EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
                new AfaRegel { RegelId = "AFA-SAMMELPOSTEN-OBERGRENZE", Bezeichnung = "Sammelposten-Obergrenze", Wert = 1000m, Rechtsgrundlage = "§ 6 Abs. 2a EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
                new AfaRegel { RegelId = "AFA-SAMMELPOSTEN-JAHRE", Bezeichnung = "Sammelposten-Auflösungsdauer", Wert = 5, Einheit = AfaRegelEinheit.Jahre, Rechtsgrundlage = "§ 6 Abs. 2a EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.VerschiebtNurZeitlich },
                new AfaRegel { RegelId = "AFA-DEGRESSIV-SATZ", Bezeichnung = "Degressiver AfA-Satz", Wert = null, Rechtsgrundlage = "§ 7 Abs. 2 EStG", Quelle = QuelleAuftrag, Einheit = AfaRegelEinheit.Unbekannt, GueltigVon = new DateTime(2025, 7, 1), GueltigBis = new DateTime(2027, 12, 31), Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
                new AfaRegel { RegelId = "AFA-DEGRESSIV-DECKEL", Bezeichnung = "Deckel der degressiven AfA", Wert = null, Einheit = AfaRegelEinheit.Unbekannt, Rechtsgrundlage = "§ 7 Abs. 2 EStG", Quelle = QuelleAuftrag, GueltigVon = new DateTime(2025, 7, 1), GueltigBis = new DateTime(2027, 12, 31), Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
                new AfaRegel { RegelId = "AFA-EFAHRZEUG-SONDERABSCHREIBUNG", Bezeichnung = "E-Fahrzeug-Sonderabschreibung", Wert = null, Einheit = AfaRegelEinheit.Unbekannt, Rechtsgrundlage = "§ 7c EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
                new AfaRegel { RegelId = "AFA-7G-GEWINNGRENZE", Bezeichnung = "Gewinngrenze für den Investitionsabzugsbetrag", Wert = null, Einheit = AfaRegelEinheit.Betrag, Rechtsgrundlage = "§ 7g Abs. 1 EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
                new AfaRegel { RegelId = "AFA-ND-COMPUTERHARDWARE", Bezeichnung = "Nutzungsdauer Computerhardware", Wert = null, Einheit = AfaRegelEinheit.Jahre, Rechtsgrundlage = "§ 7 Abs. 1 EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.VerschiebtNurZeitlich },
                new AfaRegel { RegelId = "AFA-ABGANG-JAHRESSCHEIBE", Bezeichnung = "AfA im Abgangsjahr", Wert = null, Rechtsgrundlage = "§ 7 Abs. 1 Satz 4 EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.VerschiebtNurZeitlich }
            });
        }

        /// <summary>
        /// Falls back to an empty rule set when Fuer returns null or its AfaEinstieg is null.
        /// Callers then get lookups that return null instead of an exception.
        /// </summary>
        public static AfaRegelwerk Aktuell()
        {
            return EuerRegelstand.Fuer("EUER_DE_2026_4")?.AfaEinstieg
                ?? new AfaRegelwerk(Array.Empty<AfaRegel>());
        }

        public static AfaRegelwerk Fassung4()
        {
            // These ids are removed from the base list and rebuilt below with dated values.
            var neuGefasst = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "AFA-DEGRESSIV-SATZ",
                "AFA-DEGRESSIV-DECKEL",
                "AFA-EFAHRZEUG-SONDERABSCHREIBUNG",
                "AFA-ABGANG-JAHRESSCHEIBE"
            };

            var regeln = AusAuftrag().Alle.Where(r => !neuGefasst.Contains(r.RegelId)).ToList();

            // Each window adds a rate entry and a cap entry with the same bounds, so both ids
            // resolve for the same days.
            foreach (var eintrag in Degressionsfenster.Alle)
            {
                regeln.Add(new AfaRegel
                {
                    RegelId = "AFA-DEGRESSIV-SATZ",
                    Bezeichnung = "Degressiver AfA-Satz höchstens",
                    Wert = eintrag.Faktor,
                    Einheit = AfaRegelEinheit.Faktor,
                    Rechtsgrundlage = "§ 7 Abs. 2 EStG",
                    Quelle = QuelleBauplanAnlagen,
                    GueltigVon = eintrag.Von,
                    GueltigBis = eintrag.Bis,
                    Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm
                });
                regeln.Add(new AfaRegel
                {
                    RegelId = "AFA-DEGRESSIV-DECKEL",
                    Bezeichnung = "Deckel der degressiven AfA",
                    Wert = eintrag.DeckelProzent,
                    Einheit = AfaRegelEinheit.Prozent,
                    Rechtsgrundlage = "§ 7 Abs. 2 EStG",
                    Quelle = QuelleBauplanAnlagen,
                    GueltigVon = eintrag.Von,
                    GueltigBis = eintrag.Bis,
                    Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm
                });
            }

            // Only the first element of Saetze becomes the rule value.
            regeln.Add(new AfaRegel
            {
                RegelId = "AFA-EFAHRZEUG-SONDERABSCHREIBUNG",
                Bezeichnung = "E-Fahrzeug-AfA im Anschaffungsjahr",
                Wert = ElektrofahrzeugStaffel.Saetze[0],
                Einheit = AfaRegelEinheit.Prozent,
                Rechtsgrundlage = "§ 7 Abs. 2a EStG",
                Quelle = QuelleBauplanAnlagen,
                GueltigVon = ElektrofahrzeugStaffel.Von,
                GueltigBis = ElektrofahrzeugStaffel.Bis,
                Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm
            });

            // The old entry has no value and an end day, and the new one starting the next day is
            // open-ended with flag value 1. No day is covered by both, so ZumStichtag never sees a
            // tie between them.
            regeln.Add(new AfaRegel
            {
                RegelId = "AFA-ABGANG-JAHRESSCHEIBE",
                Bezeichnung = "AfA im Abgangsjahr",
                Wert = null,
                Rechtsgrundlage = "§ 7 Abs. 1 Satz 4 EStG",
                Quelle = QuelleAuftrag,
                GueltigVon = DateTime.MinValue,
                GueltigBis = new DateTime(2025, 12, 31),
                Wirkung = AfaRegelWirkung.VerschiebtNurZeitlich
            });
            regeln.Add(new AfaRegel
            {
                RegelId = "AFA-ABGANG-JAHRESSCHEIBE",
                Bezeichnung = "AfA im Abgangsjahr zeitanteilig",
                Wert = 1m,
                Einheit = AfaRegelEinheit.Kennzeichen,
                Rechtsgrundlage = "R 7.4 Abs. 8 EStR",
                Quelle = QuelleBauplanAnlagen,
                GueltigVon = new DateTime(2026, 1, 1),
                Wirkung = AfaRegelWirkung.VerschiebtNurZeitlich
            });

            return new AfaRegelwerk(regeln);
        }

    }
}
