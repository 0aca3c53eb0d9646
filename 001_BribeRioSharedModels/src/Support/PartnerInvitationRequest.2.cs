using System;

namespace BribeRio.SharedModels.Support;

/// <summary>
/// Anfrage fuer eine E-Mail-Einladung an einen Partner.
/// </summary>
public sealed class PartnerInvitationRequest
{
    /// <summary>
    /// Zieladresse der Einladung.
    /// </summary>
    public string EmpfaengerEmail { get; set; } = string.Empty;

    /// <summary>
    /// Einladungscode.
    /// </summary>
    public string Einladungscode { get; set; } = string.Empty;

    /// <summary>
    /// Partner-Token.
    /// </summary>
    public string PartnerToken { get; set; } = string.Empty;

    /// <summary>
    /// Optionales Ablaufdatum der Einladung.
    /// </summary>
    public DateTime? AblaufDatum { get; set; }

    /// <summary>
    /// Name der einladenden Firma.
    /// </summary>
    public string AbsenderFirma { get; set; } = string.Empty;

    /// <summary>
    /// Name der einladenden Person.
    /// </summary>
    public string AbsenderName { get; set; } = string.Empty;
}
