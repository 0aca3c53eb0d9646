/*
 * Holds a fixed, date-ordered list of tax rule versions and finds the one that applies on a given
 * day. GueltigAm returns the first version whose date range contains the day and that is ready for
 * use; PruefeVorlauf and Abdeckung build on it, looking from the current version's end date for a
 * version that follows on the next day. Because versions without rules in place are skipped, their
 * date range counts as uncovered in all three.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax
{
    public sealed class TaxRuleVersionInfo
    {
        public string Code { get; init; } = string.Empty;
        public DateTime EffectiveFrom { get; init; }
        public DateTime? EffectiveUntil { get; init; }
        public string LegalSourceVersion { get; init; } = string.Empty;
        public DateTime? ApprovedAt { get; init; }
        public string? ApprovedBy { get; init; }
        public bool RegelnHinterlegt { get; init; }
        /// <summary>
        /// Ready only when rules are in place and a legal source text is present; GueltigAm ignores
        /// versions that are not ready.
        /// </summary>
        public bool IstEinsatzbereit => RegelnHinterlegt && !string.IsNullOrWhiteSpace(LegalSourceVersion);

        /// <summary>
        /// Compares calendar dates only, with both bounds inclusive; a missing EffectiveUntil
        /// leaves the range open-ended.
        /// </summary>
        public bool IstGueltigAm(DateTime stichtag)
        {
            if (stichtag.Date < EffectiveFrom.Date) return false;
            if (EffectiveUntil.HasValue && stichtag.Date > EffectiveUntil.Value.Date) return false;
            return true;
        }
    }

    /// <summary>
    /// Result of PruefeVorlauf; AktuelleVersion stays null when no ready version applies on the
    /// checked day.
    /// </summary>
    public sealed class TaxRuleVersionVorlauf
    {
        public bool WarnungNoetig { get; init; }
        public string AktuelleVersion { get; init; }
        public DateTime? LaeuftAusAm { get; init; }
        public int? TageBisAblauf { get; init; }
        public bool NachfolgerVorhanden { get; init; }
        public string Hinweis { get; init; } = string.Empty;
    }

    public static class TaxRuleVersion
    {
        public const string Current = "EU_OSS_DE_2026";
        /// <summary>
        /// Default look-ahead window in days for PruefeVorlauf.
        /// </summary>
        public const int VorlaufTage = 90;

        /// <summary>
        /// List order matters because GueltigAm takes the first match, and successor lookups find a
        /// version only if it starts on the day after the previous one ends.
        /// </summary>
        private static readonly List<TaxRuleVersionInfo> Versionen = new()
        {
            new TaxRuleVersionInfo
            {
                Code = "EU_OSS_DE_2026",
                EffectiveFrom = new DateTime(2021, 7, 1),
                EffectiveUntil = new DateTime(2026, 12, 31),
                LegalSourceVersion = "UStG i. d. F. 2026 (§3a Abs. 5, §3c, §18j, §22), MwStSystRL 2006/112/EG, MwSt-DVO (EU) 282/2011 Art. 63c",
                RegelnHinterlegt = true
            },
            new TaxRuleVersionInfo
            {
                Code = "EU_OSS_DE_2027",
                EffectiveFrom = new DateTime(2027, 1, 1),
                EffectiveUntil = new DateTime(2028, 6, 30),
                LegalSourceVersion = "UStG i. d. F. 2027 (§3a Abs. 5, §3c, §18j, §22), MwStSystRL 2006/112/EG i. d. F. der RL (EU) 2025/516, " +
                    "DVO (EU) 2026/1869 (veroeffentlicht 27.07.2026, gestaffelte Geltung ab 01.01.2027)",
                RegelnHinterlegt = true
            },
            new TaxRuleVersionInfo
            {
                // Nicht einsatzbereiter Platzhalter fuer die Single VAT Registration ab
                // 01.07.2028; die zugehoerigen Regeln sind noch nicht hinterlegt.
                Code = "EU_SVR_2028",
                EffectiveFrom = new DateTime(2028, 7, 1),
                EffectiveUntil = null,
                LegalSourceVersion = "Einzige Mehrwertsteuerregistrierung (Single VAT Registration) nach RL (EU) 2025/516; Geltung ab 01.07.2028",
                RegelnHinterlegt = false
            }
        };

        /// <summary>Alle bekannten Regelversionen in chronologischer Reihenfolge.</summary>
        public static IReadOnlyList<TaxRuleVersionInfo> Alle => Versionen;

        /// <summary>
        /// Liefert die für einen Stichtag gültige Regelversion. Versionen ohne hinterlegte
        /// Regeln (RegelnHinterlegt == false) werden uebersprungen, sodass für ihren
        /// Zeitraum keine Regelversion geliefert wird.
        /// </summary>
        public static TaxRuleVersionInfo? GueltigAm(DateTime stichtag)
        {
            // Scans in list order and returns null when no ready version covers the date.
            return Versionen.FirstOrDefault(v => v.IstGueltigAm(stichtag) && v.IstEinsatzbereit);
        }

        /// <summary>
        /// Prüft, ob für das informatorische Ende der aktuellen Regelversion rechtzeitig
        /// eine Folgeversion hinterlegt ist (expliziter Anwendungszeitpunkt).
        /// </summary>
        public static TaxRuleVersionVorlauf PruefeVorlauf(DateTime heute, int vorlaufTage = VorlaufTage)
        {
            var aktuell = GueltigAm(heute);
            // No ready version for today: warns without a version, end date or day count.
            if (aktuell == null)
            {
                return new TaxRuleVersionVorlauf
                {
                    WarnungNoetig = true,
                    Hinweis = $"Fuer den {heute:dd.MM.yyyy} ist keine einsatzbereite Regelversion hinterlegt. " +
                              "Grenzueberschreitende Umsaetze werden bis dahin zur Pruefung angehalten. " +
                              "Siehe docs/tax/oss/oss-vida-roadmap.md."
                };
            }

            // An open-ended current version needs no successor, so it reports NachfolgerVorhanden
            // as true and raises no warning.
            if (!aktuell.EffectiveUntil.HasValue)
            {
                return new TaxRuleVersionVorlauf
                {
                    AktuelleVersion = aktuell.Code,
                    NachfolgerVorhanden = true,
                    Hinweis = "Regelversion " + aktuell.Code + " ist ohne Enddatum hinterlegt."
                };
            }

            var ende = aktuell.EffectiveUntil.Value.Date;
            // Days until the inclusive end; because the current version covers heute, this is 0 on
            // its last day and never negative.
            var tage = (int)(ende - heute.Date).TotalDays;
            // A successor must start exactly on the day after the end and be ready; in this list
            // the last ready version is followed only by one without rules in place, so no
            // successor is found for it.
            var nachfolger = GueltigAm(ende.AddDays(1));
            var nachfolgerVorhanden = nachfolger != null;

            // Warnung, wenn keine Nachfolgeversion hinterlegt ist und das Ende
            // innerhalb des Vorlaufs liegt oder bereits erreicht ist.
            var warnungNoetig = nachfolger == null && tage <= vorlaufTage;

            // For example, with 30 days left and no successor, 30 <= 90 sets the warning; with 120
            // days left only the plain notice without a warning is returned.
            return new TaxRuleVersionVorlauf
            {
                WarnungNoetig = warnungNoetig,
                AktuelleVersion = aktuell.Code,
                LaeuftAusAm = ende,
                TageBisAblauf = tage,
                NachfolgerVorhanden = nachfolgerVorhanden,
                Hinweis = nachfolgerVorhanden
                    ? $"Regelversion {aktuell.Code} laeuft am {ende:dd.MM.yyyy} aus; {nachfolger!.Code} steht bereit."
                    : warnungNoetig
                        ? $"Regelversion {aktuell.Code} laeuft in {tage} Tagen aus ({ende:dd.MM.yyyy}) " +
                          "und es ist keine Nachfolgeversion hinterlegt. Ab dem Folgetag werden OSS-Umsaetze " +
                          "zur Pruefung angehalten. Vorgehen: docs/tax/oss/oss-vida-roadmap.md, Abschnitt 5."
                        : $"Regelversion {aktuell.Code} laeuft am {ende:dd.MM.yyyy} aus " +
                          $"(noch {tage} Tage). Eine Nachfolgeversion ist noch nicht hinterlegt."
            };
        }

        /// <summary>
        /// Prüft, ob der Stichtag durch eine Regelversion abgedeckt ist, und liefert das
        /// Ende der zusammenhaengenden Versionsreihe, nach dem keine Folgeversion existiert.
        /// </summary>
        public static (bool Abgedeckt, DateTime? ErsteLuecceAm) Abdeckung(DateTime ab)
        {
            var aktuell = GueltigAm(ab);
            if (aktuell == null) return (false, null);

            // Follows the chain of ready versions from the one covering ab: (false, null) if ab
            // itself is uncovered, (true, last covered day) when the chain stops at a version with
            // an end date, and (true, null) when it reaches an open-ended version.
            var stichtag = aktuell.EffectiveUntil;
            while (stichtag.HasValue)
            {
                // Each step needs the next version to start on the very next day, so a gap of even
                // one day ends the chain there.
                var naechste = GueltigAm(stichtag.Value.Date.AddDays(1));
                if (naechste == null) return (true, stichtag.Value.Date);
                stichtag = naechste.EffectiveUntil;
            }
            return (true, null);
        }
    }
}
