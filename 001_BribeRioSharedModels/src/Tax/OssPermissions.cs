/*
 * Permission names the OSS layer checks, each prefixed with the module name. FuerStatuswechsel
 * maps a target return status to the one permission it requires (returning null where none
 * applies), and Alle lists the nine permissions in a fixed order.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Der Rechtekatalog der OSS-Oberflaeche.
/// </summary>
public static class OssPermissions
{
    /// <summary>
    /// Only the shared prefix of each permission string; it is not a permission itself and is not
    /// in Alle.
    /// </summary>
    public const string Modul = "Oss";

    public const string View = "Oss.View";
    public const string Configure = "Oss.Configure";
    public const string EditTaxRules = "Oss.EditTaxRules";
    public const string OverrideTaxDecision = "Oss.OverrideTaxDecision";
    /// <summary>
    /// The permissions from Validate through RecordPayment each guard one status change, for
    /// example Approve guards the change to Freigegeben.
    /// </summary>
    public const string Validate = "Oss.Validate";
    public const string Approve = "Oss.Approve";
    public const string Export = "Oss.Export";
    public const string MarkSubmitted = "Oss.MarkSubmitted";
    public const string RecordPayment = "Oss.RecordPayment";

    /// <summary>Der Name des Rechts zu einem angestrebten Statuswechsel.</summary>
    public static string? FuerStatuswechsel(OssReturnStatus nach) => nach switch
    {
        OssReturnStatus.Geprueft => Validate,
        OssReturnStatus.Freigegeben => Approve,
        OssReturnStatus.Exportiert => Export,
        OssReturnStatus.Uebermittelt => MarkSubmitted,
        OssReturnStatus.Bezahlt => RecordPayment,
        _ => null,
    };

    /// <summary>Alle Rechte, die die OSS-Schicht prueft, in fester Reihenfolge.</summary>
    public static IReadOnlyList<string> Alle { get; } = new[]
    {
        View, Configure, EditTaxRules, OverrideTaxDecision,
        Validate, Approve, Export, MarkSubmitted, RecordPayment,
    };
}
