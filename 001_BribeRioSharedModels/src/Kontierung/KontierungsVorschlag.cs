/*
 * Defines plain data models for account-assignment suggestions: a per-line suggestion with its
 * confidences, warnings and alternatives, a per-document result that collects those suggestions, a
 * partner-level analysis result, options for approving one suggestion, and the input context
 * handed to the suggestion service. The classes hold no logic and only carry values. Their
 * collection properties start as empty lists, so readers can enumerate them without null checks.
 * The input and result classes share value types such as SemantischeKategorie, KontierungsQuelle
 * and KontierungsWarnung.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Kontierung
{
    public sealed class KontierungsWarnung
    {
        public KontierungsWarnungCode Code { get; set; }
        public string Meldung { get; set; } = string.Empty;
        /// <summary>
        /// Severity is a free-form string defaulting to "Hinweis"; nothing here restricts it to a
        /// fixed set of values.
        /// </summary>
        public string Schweregrad { get; set; } = "Hinweis";
    }

    /// <summary>
    /// Carries the same suggestion fields as BuchungsVorschlag, but with one overall Confidence
    /// instead of per-field confidences, and without document context or status.
    /// </summary>
    public sealed class BuchungsVorschlagAlternative
    {
        public string? VorgeschlagenesSachkonto { get; set; }
        public string? VorgeschlagenesGegenkonto { get; set; }
        public string? VorgeschlageneKostenstelle { get; set; }
        public string? VorgeschlagenerKostentraeger { get; set; }
        public string? VorgeschlagenerSteuerschluessel { get; set; }
        public string? Buchungstext { get; set; }
        public SemantischeKategorie SemantischeKategorie { get; set; }
        public decimal Confidence { get; set; }
        public KontierungsQuelle Quelle { get; set; }
        public string Begruendung { get; set; } = string.Empty;
    }

    /// <summary>
    /// Vollständiger Vorschlag für eine Belegposition.
    /// </summary>
    public sealed class BuchungsVorschlag
    {
        public int EntryLineId { get; set; }
        public int BelegId { get; set; }
        public int FirmaIdBeiPruefung { get; set; }
        /// <summary>
        /// These identifiers and hashes are nullable, so a suggestion can exist without them and
        /// consumers must handle null.
        /// </summary>
        public string? MandantenPruefHash { get; set; }
        public string? WissensPaketVersion { get; set; }
        public string? BelegPruefHash { get; set; }
        public string? BelegKopfPruefHash { get; set; }

        // Mandanten-Zulässigkeit
        public bool FachlichZulaessig { get; set; }

        // Beleg-Kontext (Anzeige)
        public string? PartnerName { get; set; }
        public string? Positionstext { get; set; }
        /// <summary>
        /// Netto, UstProzent and Brutto are stored independently, and nothing here keeps them
        /// consistent: 100 at 19 gives a Brutto of 119 only if the producer sets it that way.
        /// </summary>
        public decimal Netto { get; set; }
        public decimal UstProzent { get; set; }
        public decimal Brutto { get; set; }

        // Vorschläge
        public string? VorgeschlagenesSachkonto { get; set; }
        public string? VorgeschlagenesGegenkonto { get; set; }
        public string? VorgeschlageneKostenstelle { get; set; }
        public string? VorgeschlagenerKostentraeger { get; set; }
        public string? VorgeschlagenerSteuerschluessel { get; set; }
        public string? Buchungstext { get; set; }
        public SemantischeKategorie SemantischeKategorie { get; set; }

        // Confidence
        public decimal SachkontoConfidence { get; set; }
        public decimal GegenkontoConfidence { get; set; }
        public decimal KostenstelleConfidence { get; set; }
        public decimal SteuerConfidence { get; set; }
        public decimal GesamtConfidence { get; set; }
        public KontierungsQuelle Quelle { get; set; }

        // Qualität & Begründung
        public string Begruendung { get; set; } = string.Empty;
        /// <summary>
        /// A suggestion without warnings, keywords or alternatives holds empty lists here rather
        /// than null.
        /// </summary>
        public List<KontierungsWarnung> Warnungen { get; set; } = new();
        public List<string> ErkannteKeywords { get; set; } = new();
        public List<BuchungsVorschlagAlternative> Alternativen { get; set; } = new();
        public BuchungsVorschlagStatus Status { get; set; }

        // Partner-Identität
        /// <summary>
        /// Normalisierte Partnerbezeichnung.
        /// </summary>
        public string? PartnerNormalform { get; set; }
    }

    /// <summary>
    /// Beleg-Level-Ergebnis der Kontierungsanalyse.
    /// </summary>
    public sealed class KontierungsAnalyseResult
    {
        public int BelegId { get; set; }
        public KontierungsModelInfo? MlInfo { get; set; }
        /// <summary>
        /// Defaults to the UTC time at which the object was constructed, unless a value is
        /// assigned.
        /// </summary>
        public DateTime ErstelltAm { get; set; } = DateTime.UtcNow;

        /// <summary>Positions-Vorschläge.</summary>
        public List<BuchungsVorschlag> Vorschlaege { get; set; } = new();

        /// <summary>
        /// Kept separate from each suggestion's own Warnungen list.
        /// </summary>
        public List<KontierungsWarnung> GlobaleWarnungen { get; set; } = new();
    }

    /// <summary>
    /// Globales Analyseergebnis für einen Partner.
    /// </summary>
    public sealed class GlobalKontierungsAnalyseResult
    {
        public SemantischeKategorie SemantischeKategorie { get; set; }
        public List<SemantischeKategorie> AlternativKategorien { get; set; } = new();
        public decimal Confidence { get; set; }
        public List<string> ErkannteKeywords { get; set; } = new();
        /// <summary>
        /// Non-nullable strings default to empty, so a missing partner name or text appears as an
        /// empty string rather than null.
        /// </summary>
        public string PartnerNormalform { get; set; } = string.Empty;
        public string VorgeschlagenerBuchungstext { get; set; } = string.Empty;
        public List<KontierungsWarnung> Warnungen { get; set; } = new();
    }

    /// <summary>
    /// Optionen für die Freigabe eines einzelnen Vorschlags.
    /// </summary>
    public sealed class KontierungsFreigabeOptionen
    {
        /// <summary>
        /// A default instance has the first two flags on and the other two off, so it saves the
        /// line assignment and updates the document header only.
        /// </summary>
        public bool ZeilenKontierungSpeichern { get; set; } = true;

        public bool BelegKopfAktualisieren { get; set; } = true;

        public bool PartnerDefaultAktualisieren { get; set; }

        public bool AlsRegelSpeichern { get; set; }

        public string? RegelName { get; set; }
    }

    /// <summary>
    /// Kontext, der an den Kontierungsdienst übergeben wird.
    /// </summary>
    public sealed class KontierungsKontext
    {
        /// <summary>
        /// null! only silences nullable warnings; the property stays null until assigned, so Beleg
        /// and Position must both be set before the context is used.
        /// </summary>
        public BelegModel Beleg { get; set; } = null!;
        public BelegEntryLine Position { get; set; } = null!;

        /// <summary>Hash der IBAN. Nie als Klartext verwenden.</summary>
        public string? IbanHash { get; set; }

        /// <summary>Partnername normalisiert.</summary>
        public string PartnerNormalform { get; set; } = string.Empty;

        /// <summary>Normalisierter Positions-/Buchungstext.</summary>
        public string PositionTextNormalform { get; set; } = string.Empty;

        /// <summary>
        /// IstBezahlt and IstOffen are independent flags, and nothing here prevents both being true
        /// or both being false.
        /// </summary>
        public bool IstBezahlt { get; set; }

        public bool IstOffen { get; set; }
    }
}
