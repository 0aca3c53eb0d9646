using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Result of the deterministic tax engine for one transaction.
/// The same object is consumed by PDF generation, XML generation, validation, and UI screens.
/// </summary>
public sealed class TaxDecisionResult
{
    public TaxCase TaxCase { get; init; }
    public string RuleCode { get; init; } = string.Empty;
    public TaxProfileCode TaxProfile { get; init; }
    public double MwStSatz { get; init; }
    /// <summary>
    /// No rule in this class keeps this flag, IsReverseCharge and MwStSatz consistent with each
    /// other. Consumers get them exactly as the engine set them.
    /// </summary>
    public bool IsTaxFree { get; init; }
    public bool IsReverseCharge { get; init; }
    public bool RequiresManualReview { get; init; }
    public bool RequiresVatId { get; init; }
    public bool RequiresExportProof { get; init; }
    public bool RequiresIntraCommunityProof { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, as do the other text fields. PDF, XML and UI readers can
    /// use them without null checks, and an empty value means there is nothing to show.
    /// </summary>
    public string PdfTaxNote { get; init; } = string.Empty;
    public string UserWarning { get; init; } = string.Empty;
    public string DeveloperReason { get; init; } = string.Empty;
    /// <summary>
    /// Read this together with DecisionStatus. A heuristic outcome must not be taken as a real
    /// exemption, even when IsTaxFree is set.
    /// </summary>
    public bool IsHeuristic { get; init; }
    /// <summary>
    /// Null means no confidence value was supplied. That is different from 0, which is a value the
    /// engine actually reported.
    /// </summary>
    public double? Confidence { get; init; }
    /// <summary>
    /// Defaults to an empty list, so consumers can always enumerate it without a null check. It is
    /// exposed as read-only to readers and can only be assigned during initialisation.
    /// </summary>
    public IReadOnlyList<TaxWarning> Warnings { get; init; } = new List<TaxWarning>();

    // ── Canonical vat decision fields ──────────────────────────

    /// <summary>Resolved VAT treatment for this transaction.</summary>
    public VatTreatment VatTreatment { get; init; }

    /// <summary>Where the VAT/tax liability arises.</summary>
    public TaxLiability TaxLiability { get; init; }

    /// <summary>Where this transaction must be reported.</summary>
    public ReportingRoute ReportingRoute { get; init; }

    /// <summary>
    /// Optional special EU VAT scheme (OSS/IOSS) or none.
    /// </summary>
    public SpecialVatScheme SpecialScheme { get; init; }

    /// <summary>True when the transaction belongs in the OSS reporting queue.</summary>
    public bool IsOssReportable => ReportingRoute == ReportingRoute.OssUnion;

    /// <summary>Controlled OSS service classification for this transaction.</summary>
    public OssSupplyType OssSupplyType { get; init; }

    /// <summary>Country where the place of supply (Leistungsort) is determined.</summary>
    public string PlaceOfSupplyCountry { get; init; } = string.Empty;

    /// <summary>Country of the customer's evidenced address used for OSS reporting.</summary>
    public string DestinationCountry { get; init; } = string.Empty;

    /// <summary>Country from which goods are dispatched (only for goods transactions).</summary>
    public string DispatchCountry { get; init; } = string.Empty;

    /// <summary>Whether this rule participates in the OSS threshold queue.</summary>
    public bool ThresholdRelevant { get; init; }

    /// <summary>OSS threshold status at the time of the transaction.</summary>
    public OssThresholdStatus ThresholdStatus { get; init; }

    /// <summary>Rolling OSS reporting value before this transaction.</summary>
    public decimal ThresholdValueBefore { get; init; }

    /// <summary>Rolling OSS reporting value after this transaction, when complete.</summary>
    public decimal ThresholdValueAfter { get; init; }

    /// <summary>Product category used by the VAT-rate resolver.</summary>
    public ProductVatCategory AppliedVatCategory { get; init; }

    /// <summary>Applied VAT-rate type: normal, reduced, outside-scope, border-line, or no-tax.</summary>
    public VatRateType AppliedVatRateType { get; init; }

    /// <summary>Stable identifier for the VAT rule version used by this decision.</summary>
    public string VatRuleId { get; init; }

    /// <summary>Effective/tax-point date used by the rule-version resolver, when known.</summary>
    public DateTime? TaxPointDate { get; init; }

    /// <summary>
    /// Compliance status of the decision. Heuristic, missing-input, and
    /// plugin-required outcomes must use different values from a real tax exemption.
    /// </summary>
    public TaxDecisionStatus DecisionStatus { get; init; }

    /// <summary>Currently active OSS registration id, if one exists.</summary>
    public int? OssRegistrationId { get; init; }

    /// <summary>Controlled legal basis code, for example "OSS_ART_35".</summary>
    public string LegalBasisCode { get; init; } = string.Empty;

    /// <summary>Version of the OSS rule configuration used for this decision.</summary>
    public string RuleVersion { get; init; } = string.Empty;

    /// <summary>Internal reason when manual review is required.</summary>
    public string ReviewReason { get; init; } = string.Empty;
}
