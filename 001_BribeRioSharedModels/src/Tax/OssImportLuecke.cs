using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Services;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>Ein EU-Beleg, der im OSS-Verzeichnis fehlt oder dessen Steuerfall dort ungeklärt ist.</summary>
    public sealed class OssFehlenderBeleg
    {
        /// <summary>
        /// Lieferland holds the upper-cased country code and BelegTyp the trimmed type, as Finde
        /// sets them.
        /// </summary>
        public int DokumentId { get; init; }
        public string BelegTyp { get; init; } = string.Empty;
        public int Nr { get; init; }
        public DateTime Datum { get; init; }
        public string Lieferland { get; init; }
        public decimal Brutto { get; init; }
        /// <summary>Herkunft des Belegs, sofern bekannt.</summary>
        public string Herkunft { get; init; }
        public string Grund { get; init; } = string.Empty;
        /// <summary>Stabiler Befund-Code (eine der Code-Konstanten von <see cref="OssImportLuecke"/>).</summary>
        public string Code { get; init; } = string.Empty;
    }

    /// <summary>
    /// Die Lücken der OSS-Verkaufserfassung: EU-Auslandsbelege, die nicht im OSS-Verzeichnis stehen oder
    /// deren Steuerfall ungeklärt ist. Reine Entscheidungslogik ohne Datenzugriff; wann und wie nacherfasst
    /// wird, entscheidet der Aufrufer.
    /// </summary>
    public static class OssImportLuecke
    {
        /// <summary>Steuerentscheidung fehlt – ohne sie ist auch die Berechnung bedeutungslos.</summary>
        public const string CodeOhneEntscheidung = "OSS_IMPORT_NO_TAX_DECISION";

        /// <summary>Die Steuerentscheidung liegt vor, es fehlt aber die gespeicherte Belegrechnung. Ohne sie
        /// gibt es keinen Betrag, den die Erfassung ablegen könnte.</summary>
        public const string CodeOhneBerechnung = "OSS_IMPORT_NO_CALCULATION";

        /// <summary>OSS-Umsatz laut Steuerentscheidung, aber nicht im Verzeichnis erfasst.</summary>
        public const string CodeErfassungFehlt = "OSS_LEDGER_MISSING";

        /// <summary>Steuerfall von Hand bestätigt, ohne dass die OSS-Zugehörigkeit festgehalten wurde.</summary>
        public const string CodeHandbestaetigt = "OSS_MANUAL_REVIEW_NOT_CAPTURED";

        /// <summary>Minderung eines OSS-Umsatzes, nicht im Verzeichnis erfasst.</summary>
        public const string CodeMinderungFehlt = "OSS_CORRECTION_MISSING";

        /// <summary>Minderung, deren Original nicht feststellbar ist.</summary>
        public const string CodeMinderungUnklar = "OSS_CORRECTION_ORIGIN_UNCLEAR";

        /// <summary>Teilrechnung ohne Anschluss an den OSS.</summary>
        public const string CodeTeilrechnung = "OSS_PARTIAL_INVOICE_NOT_CONNECTED";

        /// <summary>Anzahlung nicht im Verzeichnis erfasst.</summary>
        public const string CodeAnzahlungFehlt = "OSS_DOWN_PAYMENT_MISSING";

        /// <summary>Minderung einer Anzahlung nicht im Verzeichnis erfasst.</summary>
        public const string CodeAnzahlungsMinderungFehlt = "OSS_DOWN_PAYMENT_REFUND_MISSING";

        /// <summary>Steuerentscheidung vorhanden, aber nicht lesbar.</summary>
        public const string CodeEntscheidungUnlesbar = "OSS_IMPORT_DECISION_UNREADABLE";

        /// <summary>Ob sich eine Lücke durch erneutes Auslösen der Erfassung schließen lässt – nur bei den
        /// Befunden, bei denen die Erfassung selbst fehlt.</summary>
        public static bool IstNacherfassbar(OssFehlenderBeleg beleg)
            => beleg != null
               && (string.Equals(beleg.Code, CodeErfassungFehlt, StringComparison.Ordinal)
                   || string.Equals(beleg.Code, CodeMinderungFehlt, StringComparison.Ordinal)
                   || string.Equals(beleg.Code, CodeMinderungUnklar, StringComparison.Ordinal)
                   || string.Equals(beleg.Code, CodeAnzahlungFehlt, StringComparison.Ordinal)
                   || string.Equals(beleg.Code, CodeAnzahlungsMinderungFehlt, StringComparison.Ordinal));

        /// <summary>Ob das Land zur EU ohne Deutschland zählt (einschließlich XI). Die Menge sagt nur, welcher
        /// Beleg zu prüfen ist, nie, dass der Umsatz meldepflichtig ist.</summary>
        public static bool IstEuAusland(string landIso2)
        {
            // Null becomes empty and surrounding spaces are removed, so " at " matches. The set
            // ignores case.
            var land = (landIso2 ?? string.Empty).Trim();
            // Only two-letter codes are looked up. Germany is not in the set, so German deliveries
            // are never checked.
            return land.Length == 2 && EuOhneDeutschland.Contains(land);
        }

        /// <summary>
        /// Die EU-Auslandsbelege, die nicht im OSS-Verzeichnis stehen oder deren Steuerfall ungeklärt ist.
        /// <paramref name="bereitsErfasst"/> enthält die Schlüssel „Belegtyp|Nr" der schon erfassten Belege.
        /// </summary>
        public static IReadOnlyList<OssFehlenderBeleg> Finde(
            IEnumerable<OssBelegPruefling> belege,
            IReadOnlySet<string> bereitsErfasst)
        {
            // Without a set, no document counts as captured. Keys are built from the trimmed type
            // and the number; the caller's set decides whether case matters.
            var erfasst = bereitsErfasst
                          ?? new HashSet<string>(StringComparer.Ordinal);
            var luecken = new List<OssFehlenderBeleg>();
            foreach (var b in (belege ?? Enumerable.Empty<OssBelegPruefling>()).Where(x => x != null))
            {
                // Trimmed once, so the draft rule, the key and the type checks all see the same
                // value.
                var typ = (b.BelegTyp ?? string.Empty).Trim();
                // Entwürfe zählen nicht.
                if (BelegentwurfRegel.Ist(typ, b.Status, b.Nr)) continue;
                var land = (b.Lieferland ?? string.Empty).Trim();
                // Non-EU and German deliveries end here, before any type is examined.
                if (!IstEuAusland(land)) continue;

                // Upper-cased only for output, since the EU check already ignores case.
                var landISO = land.ToUpperInvariant();
                // Reducing documents are handled entirely in this branch and never reach the
                // partial-invoice or invoice checks.
                if (OssBelegPositionen.IstMindernd(typ))
                {
                    // Minderungsbelege: stornierte, unwirksame Entwürfe und Minderungen von Abschlägen zählen nicht.
                    if (b.Storniert || OssMinderungsBeleg.IstUnwirksamerEntwurf(typ, b.Status)
                        || OssTeilrechnungErfassung.IstAbschlag(b.BezugBelegTyp)) continue;
                    // Example key: a Gutschrift numbered 17 is looked up as "Gutschrift|17".
                    if (erfasst.Contains($"{typ}|{b.Nr}")) continue;
                    // The original's route decides. OssUnion means a missing correction, empty
                    // means an unclear origin, and any other value, such as ManualReview, yields
                    // no finding.
                    var bezugMeldeweg = (b.BezugMeldeweg ?? string.Empty).Trim();
                    if (string.Equals(bezugMeldeweg, "OssUnion", StringComparison.OrdinalIgnoreCase))
                    {
                        luecken.Add(Fund(b, typ, landISO, CodeMinderungFehlt,
                            $"{typ} {b.Nr} nach {landISO} mindert einen OSS-Umsatz, steht aber nicht im " +
                            "OSS-Verzeichnis – die Meldung wäre zu hoch. Die Erfassung lässt sich auslösen; " +
                            "eine schon erfasste Minderung wird dabei nicht doppelt angelegt."));
                    }
                    else if (bezugMeldeweg.Length == 0)
                    {
                        luecken.Add(Fund(b, typ, landISO, CodeMinderungUnklar,
                            $"{typ} {b.Nr} nach {landISO} mindert einen Auslandsumsatz, dessen Original " +
                            "nicht feststellbar ist oder keine Steuerentscheidung trägt. Das Erfassen klärt, " +
                            "ob die Minderung in den OSS gehört."));
                    }
                    continue;
                }

                // Partial invoices are never looked up in the captured set. Only a missing
                // decision or a manual review yields a finding.
                if (OssTeilrechnungErfassung.IstTeilrechnung(typ))
                {
                    // A cancelled partial invoice is skipped, even if it has no decision.
                    if (b.Storniert) continue;
                    if (!b.HatSteuerentscheidung)
                    {
                        luecken.Add(new OssFehlenderBeleg
                        {
                            DokumentId = b.DokumentId, BelegTyp = typ, Nr = b.Nr, Datum = b.Datum, Lieferland = landISO,
                            Brutto = b.Brutto, Herkunft = b.Herkunft, Code = CodeTeilrechnung,
                            Grund = $"{typ} {b.Nr} nach {landISO} trägt keine " +
                                    "Steuerentscheidung (vor dem Anschluss an den OSS erstellt). Bitte prüfen, " +
                                    "ob und in welchem Quartal Anzahlungen bzw. der Rest zu melden sind."
                        });
                    }
                    else if (string.Equals((b.SnapshotMeldeweg ?? string.Empty).Trim(),
                             "ManualReview", StringComparison.OrdinalIgnoreCase))
                    {
                        luecken.Add(new OssFehlenderBeleg
                        {
                            DokumentId = b.DokumentId, BelegTyp = typ, Nr = b.Nr, Datum = b.Datum, Lieferland = landISO,
                            Brutto = b.Brutto, Herkunft = b.Herkunft, Code = CodeHandbestaetigt,
                            Grund = $"{typ} {b.Nr} nach {landISO}: der Steuerfall wurde von Hand " +
                                    "bestätigt. Ob Anzahlungen bzw. der Rest in den OSS gehören, ist dabei nicht " +
                                    "festgehalten worden – bitte prüfen."
                        });
                    }
                    continue;
                }

                // Types that do not affect tax, as OssBelegPositionen decides, are skipped before
                // the captured check.
                if (!OssBelegPositionen.IstSteuerwirksam(typ)) continue;
                if (erfasst.Contains($"{typ}|{b.Nr}")) continue;
                // With both decision and calculation present, only the route matters. A route
                // other than OssUnion or ManualReview, including an empty one, yields no finding.
                if (b.HatSteuerentscheidung && b.HatBerechnung)
                {
                    // Entscheidung und Berechnung vorhanden: offen ist nur die Erfassung (OSS-Meldeweg) oder
                    // die Klärung einer Handbestätigung.
                    var meldeweg = (b.SnapshotMeldeweg ?? string.Empty).Trim();
                    if (string.Equals(meldeweg, "OssUnion", StringComparison.OrdinalIgnoreCase))
                    {
                        // Of the codes produced in this method, this one and the two correction
                        // codes count as re-capturable in IstNacherfassbar. The others need a
                        // manual check.
                        luecken.Add(Fund(b, typ, landISO, CodeErfassungFehlt,
                            $"{typ} {b.Nr} nach {landISO} ist laut Steuerentscheidung ein OSS-Umsatz, steht " +
                            "aber nicht im OSS-Verzeichnis – die Erfassung beim Speichern ist gescheitert. " +
                            "Sie lässt sich erneut auslösen; ein schon erfasster Umsatz wird dabei nicht doppelt angelegt."));
                    }
                    else if (string.Equals(meldeweg, "ManualReview", StringComparison.OrdinalIgnoreCase))
                    {
                        luecken.Add(Fund(b, typ, landISO, CodeHandbestaetigt,
                            $"{typ} {b.Nr} nach {landISO}: der Steuerfall wurde von Hand bestätigt. Ob der " +
                            "Umsatz in den OSS gehört, ist dabei nicht festgehalten worden – bitte prüfen."));
                    }
                    continue;
                }
                // Reached when the decision or the calculation is missing. With a decision, the
                // finding is the missing calculation; without one, it is the missing decision,
                // whatever HatBerechnung says.
                luecken.Add(new OssFehlenderBeleg
                {
                    DokumentId = b.DokumentId, BelegTyp = typ, Nr = b.Nr, Datum = b.Datum, Lieferland = landISO,
                    Brutto = b.Brutto, Herkunft = b.Herkunft,
                    Code = b.HatSteuerentscheidung ? CodeOhneBerechnung : CodeOhneEntscheidung,
                    Grund = b.HatSteuerentscheidung
                        ? $"{b.BelegTyp} {b.Nr} nach {landISO.ToUpperInvariant()} trägt keine " +
                          "gespeicherte Belegrechnung. Ohne sie gibt es keine Beträge, die gemeldet werden könnten."
                        : $"{b.BelegTyp} {b.Nr} nach {landISO.ToUpperInvariant()} trägt keine " +
                          "Steuerentscheidung — er wurde nicht über die Belegmaske erstellt, " +
                          (string.IsNullOrWhiteSpace(b.Herkunft) ? "" : "sondern über \"" + b.Herkunft + "\", ") +
                          "und ist deshalb nie im OSS-Verzeichnis gelandet. Bitte prüfen, ob der Umsatz meldepflichtig ist."
                });
            }
            // Sorted by date, then number, regardless of input order.
            return luecken.OrderBy(x => x.Datum).ThenBy(x => x.Nr).ToList();
        }

        private static OssFehlenderBeleg Fund(OssBelegPruefling b, string typ, string land, string code, string grund)
            => new()
            {
                DokumentId = b.DokumentId,
                BelegTyp = typ,
                Nr = b.Nr,
                Datum = b.Datum,
                Lieferland = land,
                Brutto = b.Brutto,
                Herkunft = b.Herkunft,
                Code = code,
                Grund = grund
            };

        /// <summary>
        /// Greece is listed as GR, so a value EL is not recognised. XI is included alongside the
        /// member states.
        /// </summary>
        private static readonly HashSet<string> EuOhneDeutschland = new(StringComparer.OrdinalIgnoreCase)
        {
            "AT", "BE", "BG", "CY", "CZ", "DK", "EE", "ES", "FI", "FR", "GR", "HR", "HU", "IE",
            "IT", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK", "XI"
        };
    }

    /// <summary>Ein EU-Lieferungsvorgang der Rechnungskette für die Import-Luecken-Analyse.</summary>
    public sealed class OssBelegPruefling
    {
        public int DokumentId { get; init; }
        /// <summary>Rechnung, Gutschrift oder Storno (inkl. Fremdsprache-Formen).</summary>
        public string BelegTyp { get; init; } = string.Empty;
        public int Nr { get; init; }
        public DateTime Datum { get; init; }
        public string Lieferland { get; init; }
        public decimal Brutto { get; init; }
        public string Herkunft { get; init; }
        /// <summary>Steuerentscheidung vorhanden und lesbar.</summary>
        public bool HatSteuerentscheidung { get; init; }
        /// <summary>Gespeicherte Belegrechnung vorhanden.</summary>
        public bool HatBerechnung { get; init; }
        /// <summary>Meldeweg aus dem Steuerfall-Snapshot (Rohwert): OssUnion, ManualReview oder
        /// leer/unbekannt = kein Meldeweg festgestellt.</summary>
        public string SnapshotMeldeweg { get; init; }
        /// <summary>Meldeweg der Ursprungsrechnung bei Minderungsbelegen.</summary>
        public string BezugMeldeweg { get; init; }
        /// <summary>Belegart des Vorgängerbelegs bei Minderungsbelegen; Minderungen von Abschlägen werden
        /// übergangen.</summary>
        public string BezugBelegTyp { get; init; }
        /// <summary>Roher Belegstatus; entscheidet mit, ob ein Entwurf vorliegt.</summary>
        public string Status { get; init; }
        /// <summary>Der Beleg ist storniert und zählt nicht.</summary>
        public bool Storniert { get; init; }
    }
}
