/*
 * Website contact message whose data annotations declare the required fields and the email format
 * for validation.
 */
using System.ComponentModel.DataAnnotations;

namespace BribeRio.SharedModels.Support;

/// <summary>Kontaktanfrage von der Website.</summary>
public sealed class KontaktAnfrageRequest
{
    /// <summary>
    /// Required rejects null and, by default, empty or whitespace-only strings, so the empty
    /// default alone fails validation.
    /// </summary>
    [Required] public string Name { get; set; } = string.Empty;
    public string? Unternehmen { get; set; }
    [Required, EmailAddress] public string Email { get; set; } = string.Empty;
    public string? Anliegen { get; set; }
    public string? Tarif { get; set; }
    [Required] public string Nachricht { get; set; } = string.Empty;

    /// <summary>Honeypot — muss leer bleiben.</summary>
    public string? Website { get; set; }
}
