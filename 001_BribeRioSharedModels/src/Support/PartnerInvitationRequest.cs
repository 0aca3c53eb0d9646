namespace BribeRio.SharedModels.Support;

/// <summary>Anfrage zum Versand einer Partner-Einladung.</summary>
public sealed class PartnerInvitationRequest
{
    /// <summary>Ziel-E-Mail des Empfängers.</summary>
    public string EmpfaengerEmail { get; set; } = string.Empty;

    /// <summary>Der Einladungscode.</summary>
    public string Einladungscode { get; set; } = string.Empty;

    /// <summary>
    /// These strings default to empty rather than null, so omitted values arrive as empty text.
    /// </summary>
    public string PartnerToken { get; set; } = string.Empty;

    public string AbsenderFirma { get; set; } = string.Empty;

    public string AbsenderName { get; set; } = string.Empty;

    /// <summary>Optionales Ablaufdatum der Einladung.</summary>
    public DateTime? AblaufDatum { get; set; }
}
