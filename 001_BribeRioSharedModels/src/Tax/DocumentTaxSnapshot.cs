using Newtonsoft.Json;
using BribeRio.SharedModels.Calculation;
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Vollstaendige, eingefrorene Steuerentscheidung eines Belegs.
    ///
    /// Der Snapshot entsteht <b>einmalig beim Erstellen</b> eines Belegs und wird danach niemals
    /// angepasst. Aendern sich Firmendaten, Adresse, USt-ID-Nachweise oder die Regelversion
    /// spaeter, bleibt die Entscheidung des Belegs unveraendert nachvollziehbar.
    ///
    /// Reines Datenobjekt: es wird weder berechnet noch auf Dateien, Datenbank oder UI zugegriffen.
    /// </summary>
    public sealed class DocumentTaxSnapshot
    {
        /// <summary>Aktuelle Schemaversion des Snapshots.</summary>
        public const int CurrentVersion = 3;

        // =====================================================================
        // 1) Snapshot-Kopf / Nachvollziehbarkeit
        // =====================================================================

        /// <summary>Schemaversion des Snapshots. Wird beim Erstellen gesetzt.</summary>
        public int SnapshotVersion { get; init; }

        /// <summary>Zeitpunkt (UTC), an dem der Snapshot eingefroren wurde.</summary>
        public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;

        /// <summary>Legacy-kompatibler Enum-Wert der Steuerentscheidung.</summary>
        public TaxCase TaxCase { get; init; }

        /// <summary>Steuerprofil des Belegs.</summary>
        public TaxProfileCode TaxProfile { get; init; }

        /// <summary>Kurzname des Falls, z. B. <c>InlandStandard19</c>, <c>ExportZero</c>.</summary>
        public string RuleCode { get; init; } = string.Empty;

        /// <summary>Version der Steuerregeln, nach der entschieden wurde.</summary>
        public string RuleVersion { get; init; } = string.Empty;

        /// <summary>Gesetzliche Grundlage, z. B. Paragraph 3c UStG.</summary>
        public string? LegalBasisCode { get; init; }

        /// <summary>Erlaeuterung, die auf der Rechnung erscheint (leer, wenn keine noetig).</summary>
        public string PdfTaxNote { get; init; } = string.Empty;

        /// <summary>Benutzerhinweis in der Anzeigesprache.</summary>
        public string UserWarning { get; init; } = string.Empty;

        /// <summary>Technische Begruendung fuer Entwickler/Audit. Nicht fuer Rechnungen verwenden.</summary>
        public string DeveloperReason { get; init; } = string.Empty;

        /// <summary>Steuerlich relevante Hinweise.</summary>
        public IReadOnlyList<TaxWarning> Warnings { get; init; } = new List<TaxWarning>();

        // =====================================================================
        // 2) Eingefrorene Steuerentscheidung
        // =====================================================================

        /// <summary>Automatisch ermittelter Steuersatz in Prozent.</summary>
        public double MwStSatz { get; init; }

        /// <summary>Steuer entfaellt vollstaendig.</summary>
        public bool IsTaxFree { get; init; }

        /// <summary>Steuerschuldnerschaft wechselt auf den Leistungsempfaenger (§13b UStG).</summary>
        public bool IsReverseCharge { get; init; }

        /// <summary>Fall ist fachlich nicht abschliessend geklaert.</summary>
        public bool RequiresManualReview { get; init; }

        /// <summary>USt-ID des Abnehmers wird verlangt.</summary>
        public bool RequiresVatId { get; init; }

        /// <summary>Ausfuhrnachweis wird verlangt.</summary>
        public bool RequiresExportProof { get; init; }

        /// <summary>Innergemeinschaftlicher Nachweis wird verlangt.</summary>
        public bool RequiresIntraCommunityProof { get; init; }

        // =====================================================================
        // 3) Beteiligte Laender / Parteien
        // =====================================================================

        /// <summary>Iso2 des Rechnungslands.</summary>
        public string? RechnungslandIso2 { get; init; }

        /// <summary>Iso2 des Lieferlands.</summary>
        public string? LieferlandIso2 { get; init; }

        /// <summary>Iso2 des Leistungsorts.</summary>
        public string? LeistungsortIso2 { get; init; }

        /// <summary>
        /// <c>true</c> = Unternehmer, <c>false</c> = privater Letztverbraucher,
        /// <c>null</c> = nicht angegeben.
        /// </summary>
        public bool? KundeIstUnternehmer { get; init; }

        /// <summary>USt-ID-Nr. des Kunden zum Zeitpunkt der Entscheidung.</summary>
        public string? KundeUstIdNr { get; init; }

        /// <summary>Wurde die USt-ID ausdruecklich geprueft.</summary>
        public bool UstIdGeprueft { get; init; }

        /// <summary>Ergebnis der USt-ID-Pruefung.</summary>
        public bool UstIdGueltig { get; init; }

        /// <summary>Ausfuhrnachweis vorhanden.</summary>
        public bool AusfuhrnachweisVorhanden { get; init; }

        /// <summary>Innergemeinschaftlicher Nachweis vorhanden.</summary>
        public bool InnergemeinschaftlicherNachweisVorhanden { get; init; }

        /// <summary>Steuerlicher Status des Kunden.</summary>
        public CustomerTaxStatus CustomerTaxStatus { get; init; }

        /// <summary>Status der USt-ID-Verifikation.</summary>
        public VatIdValidationStatus VatIdValidationStatus { get; init; }

        /// <summary>Land des Leistungsorts.</summary>
        public string? PlaceOfSupplyCountry { get; init; }

        /// <summary>Bestimmungsland.</summary>
        public string? DestinationCountry { get; init; }

        /// <summary>Versendungsland, falls vorhanden.</summary>
        public string? DispatchCountry { get; init; }

        /// <summary>Postleitzahl im Bestimmungsland.</summary>
        public string? DestinationPostalCode { get; init; }

        /// <summary>Fachliche Behandlung der Umsatzsteuer.</summary>
        public VatTreatment VatTreatment { get; init; }

        /// <summary>Steuerschuldnerschaft.</summary>
        public TaxLiability TaxLiability { get; init; }

        /// <summary>Meldeeinordnung des Belegs.</summary>
        public ReportingRoute ReportingRoute { get; init; }

        /// <summary>Sonderregelung, die den Fall bestimmt hat.</summary>
        public SpecialVatScheme SpecialScheme { get; init; }

        /// <summary>Wird der Umsatz in einer Union-OSS-Meldung ausgewiesen.</summary>
        public bool IsOssReportable { get; init; }

        /// <summary>Lieferungs-/Leistungstyp fuer die OSS-Meldung.</summary>
        public OssSupplyType OssSupplyType { get; init; }

        /// <summary>Auf die Position angewendete Warengruppe.</summary>
        public ProductVatCategory AppliedVatCategory { get; init; }

        /// <summary>Auf die Position angewendete Steuersatzart.</summary>
        public VatRateType AppliedVatRateType { get; init; }

        /// <summary>ID des angewendeten Regel-Datensatzes.</summary>
        public string? VatRuleId { get; init; }

        /// <summary>Ist der Umsatz fuer die OSS-Umsatzschwelle relevant.</summary>
        public bool ThresholdRelevant { get; init; }

        /// <summary>Status der OSS-Umsatzschwelle.</summary>
        public OssThresholdStatus ThresholdStatus { get; init; }

        /// <summary>Schwellwert vor dem Beleg.</summary>
        public decimal ThresholdValueBefore { get; init; }

        /// <summary>Schwellwert nach dem Beleg.</summary>
        public decimal ThresholdValueAfter { get; init; }

        /// <summary>Id der verwendeten OSS-Registrierung.</summary>
        public int? OssRegistrationId { get; init; }

        /// <summary>Massgeblicher Zeitpunkt der Lieferung.</summary>
        public DateTime? TaxPointDate { get; init; }

        /// <summary>Stabiler Fingerabdruck der Entscheidung zur Unveraenderlichkeitspruefung.</summary>
        public string? DecisionHash { get; init; }

        /// <summary>Ob die Entscheidung abgeschlossen oder noch pruefbeduerftig ist.</summary>
        public TaxDecisionStatus DecisionStatus { get; init; }

        /// <summary>Grund, warum manuelle Pruefung erforderlich ist, falls vorhanden.</summary>
        public string? ReviewReason { get; init; }

        // =====================================================================
        // 4) Marktplatzangaben
        // =====================================================================

        /// <summary>Name des Marktplatzes (z. B. "eBay") oder leer ohne Marktplatzbezug.</summary>
        public string? MarktplatzName { get; init; }

        /// <summary>Steuerliche Rolle des Marktplatzes.</summary>
        public MarketplaceRole MarktplatzRolle { get; init; }

        /// <summary>Hat der Marktplatz die Steuer einbehalten und abgefuehrt?</summary>
        public bool MarktplatzCollectAndRemit { get; init; }

        /// <summary>Art der einbehaltenen Marktplatzsteuer.</summary>
        public MarktplatzSteuerArt MarktplatzSteuerArt { get; init; }

        /// <summary>Vom Marktplatz gemeldeter Steuerbetrag.</summary>
        public decimal? MarktplatzEinbehalteneSteuer { get; init; }

        /// <summary>Waehrung des Einbehaltbetrags (ISO 4217).</summary>
        public string? MarktplatzWaehrung { get; init; }

        /// <summary>Steuerreferenz des Marktplatzes.</summary>
        public string? MarktplatzSteuerReferenz { get; init; }

        /// <summary>Lieferland nach Marktplatzangabe (ISO 3166-1 alpha-2).</summary>
        public string? MarktplatzLieferlandIso2 { get; init; }

        /// <summary>Artikelstandort nach Marktplatzangabe (ISO 3166-1 alpha-2).</summary>
        public string? MarktplatzArtikelstandortIso2 { get; init; }

        /// <summary>Marktplatzangaben widersprechen sich.</summary>
        public bool MarktplatzAngabenWiderspruechlich { get; init; }

        /// <summary>True, wenn fuer den Beleg eine Marktplatzangabe vorliegt.</summary>
        [JsonIgnore]
        public bool HatMarktplatzangaben => MarktplatzRolle != MarketplaceRole.SellerIsSupplier || !string.IsNullOrWhiteSpace(MarktplatzName);

        // =====================================================================
        // 5) Manuelle Uebersteuerung
        // =====================================================================

        /// <summary>Steuersatz, den die Automatik ohne Uebersteuerung vorgesehen haette.</summary>
        public double? AutomaticVatRate { get; init; }

        /// <summary>Manueller Steuersatz, den der Benutzer bewusst gewaehlt hat.</summary>
        public double? ManualVatRate { get; init; }

        /// <summary>Begruendung der manuellen Uebersteuerung.</summary>
        public string? OverrideReason { get; init; }

        /// <summary>Bearbeiter, der die Uebersteuerung vorgenommen hat.</summary>
        public string? OverrideBy { get; init; }

        /// <summary>Zeitpunkt der manuellen Uebersteuerung (UTC).</summary>
        public DateTime? OverrideAt { get; init; }

        /// <summary>Vom Benutzer bestaetigte Steuerart.</summary>
        public TaxCategory? ManualTaxCategory { get; init; }

        /// <summary>Fachlicher Befreiungs-/Sonderbehandlungsgrund.</summary>
        public string? ManualTaxExemptionReason { get; init; }
    }

    /// <summary>
    /// Stellt sicher, dass ein einmal gespeicherter Snapshot nicht veraendert wird.
    ///
    /// Der Snapshot ist rechtlich die Begruendung eines bereits erstellten Belegs. Aendert er sich
    /// nachtraeglich, widerspricht das <b>Festschreibewirkung und Unveraenderbarkeit</b>
    /// (§146 Abs. 4 AO). Eine Mutation wirft deshalb eine Exception.
    /// </summary>
    public static class DocumentTaxSnapshotImmutabilityGuard
    {
        /// <summary>
        /// Wirft eine <see cref="InvalidOperationException"/>, wenn der neue Inhalt nicht dem eingefrorenen
        /// Original entspricht. Verglichen wird der Entscheidungs-Hash beider Snapshots.
        /// </summary>
        public static void EnsureUnchanged(DocumentTaxSnapshot? original, DocumentTaxSnapshot? incoming)
        {
            // A document with no stored snapshot yet may receive any first snapshot.
            if (original == null)
                return; // Erstanlage - nichts einzufrieren.

            if (incoming == null)
                throw Mutation("Die Steuerentscheidung eines bereits entschiedenen Belegs darf nicht entfernt werden.");

            // Hashes are compared, not the objects, so fields outside the hash may differ without
            // raising an error.
            string altHash = HashVon(original);
            string neuHash = HashVon(incoming);
            if (!string.Equals(altHash, neuHash, StringComparison.Ordinal))
            {
                throw Mutation(
                    "Die Steuerentscheidung eines bereits entschiedenen Belegs kann nicht geaendert werden " +
                    $"(gespeichert: {Kurz(altHash)}, neu: {Kurz(neuHash)}). " +
                    "Fuer eine Korrektur ist eine Storno- oder Rechnungskorrektur anzulegen.");
            }
        }

        /// <summary>
        /// Variante fuer die Persistenzschicht, die den Snapshot nur als JSON-Zeichenkette kennt.
        /// </summary>
        public static void EnsureUnchangedJson(string? originalJson, string? incomingJson)
        {
            // A blank stored value counts as a first save, just as a null original does.
            if (string.IsNullOrWhiteSpace(originalJson))
                return;

            var original = TaxDecisionSnapshotMapper.Deserialize(originalJson);
            // A stored value that cannot be parsed can only be written again byte for byte, so a
            // save can never replace it.
            if (original == null)
            {
                // Nicht lesbar: konservativ behandeln - nur identische JSON-Werte durchlassen.
                if (!string.Equals(originalJson, incomingJson, StringComparison.Ordinal))
                    throw Mutation(
                        "Der gespeicherte Steuer-Snapshot ist nicht lesbar und darf deshalb nicht ueberschrieben " +
                        "werden. Bitte fachlich pruefen.");
                return;
            }

            // An incoming value that cannot be parsed becomes null and is rejected as a removal.
            EnsureUnchanged(original, TaxDecisionSnapshotMapper.Deserialize(incomingJson));
        }

        /// <summary>True, wenn der Snapshot nachweislich unveraendert ist (Hash passt).</summary>
        public static bool IstUnveraendert(DocumentTaxSnapshot? snapshot)
        {
            return TaxDecisionSnapshotMapper.HashIstGueltig(snapshot);
        }

        /// <summary>
        /// The hash is always computed from the snapshot content, so old records can still be compared
        /// with new ones.
        /// </summary>
        private static string HashVon(DocumentTaxSnapshot s)
        {
            return TaxDecisionSnapshotMapper.WithHash(s).DecisionHash ?? string.Empty;
        }

        private static string Kurz(string hash)
        {
            // Shows at most the first 12 characters of the hash in the message, for example
            // "abcdef123456".
            return string.IsNullOrEmpty(hash) ? "-" : hash.Substring(0, Math.Min(12, hash.Length));
        }

        private static InvalidOperationException Mutation(string message)
        {
            return new InvalidOperationException(message);
        }
    }
}
