/*
 * Maps one row of the activity_logs table through data-annotation attributes, plus unmapped
 * helpers that build display text from the stored fields. Id, Timestamp and CreatedAt are filled
 * when the object is constructed; Timestamp and CreatedAt come from two separate UtcNow reads.
 * TimeAgo turns Timestamp into a relative German label, BetroffenerName pulls one key out of the
 * Details text, and IsCriticalForAudit flags rows by action, severity or color string.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BribeRio.SharedModels;

[Table("activity_logs")]
public class ActivityLog
{
    [Key]
    [Column("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [Column("timestamp")]
    [Required]
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    [Column("firma_id")]
    [Required]
    public int FirmaId { get; set; }

    [Column("mitarbeiter_id")]
    public int? MitarbeiterId { get; set; }

    /// <summary>Der angemeldete Benutzer, der die Aktion ausgelöst hat; optionale Spalte.</summary>
    [Column("user_id")]
    public Guid? UserId { get; set; }

    [Column("username")]
    [MaxLength(200)]
    public string Username { get; set; } = string.Empty;

    [Column("module")]
    [Required]
    [MaxLength(100)]
    public string Module { get; set; } = string.Empty;

    [Column("action")]
    [Required]
    [MaxLength(100)]
    public string Action { get; set; } = string.Empty;

    [Column("entity_type")]
    [MaxLength(100)]
    public string EntityType { get; set; } = string.Empty;

    [Column("entity_id")]
    [MaxLength(100)]
    public string EntityId { get; set; } = string.Empty;

    [Column("entity_display_name")]
    [MaxLength(500)]
    public string EntityDisplayName { get; set; } = string.Empty;

    [Column("details")]
    public string Details { get; set; } = string.Empty;

    [Column("change_summary")]
    [MaxLength(1000)]
    public string ChangeSummary { get; set; } = string.Empty;

    [Column("ip_address")]
    [MaxLength(50)]
    public string IpAddress { get; set; } = string.Empty;

    [Column("client_type")]
    [MaxLength(50)]
    public string ClientType { get; set; } = "Desktop";

    [Column("app_version")]
    [MaxLength(50)]
    public string AppVersion { get; set; } = string.Empty;

    [Column("severity")]
    [MaxLength(50)]
    public string Severity { get; set; } = "Info";

    [Column("icon")]
    [MaxLength(50)]
    public string Icon { get; set; } = "Information";

    [Column("color")]
    [MaxLength(50)]
    public string Color { get; set; } = "#64748B";

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [NotMapped]
    public string TimeAgo
    {
        get
        {
            // Timestamp is subtracted from UtcNow, so it is read as a UTC value; a timestamp in
            // the future gives a negative span and falls into the first branch.
            var diff = DateTime.UtcNow - Timestamp;
            if (diff.TotalMinutes < 1) return "Gerade eben";
            if (diff.TotalMinutes < 60) return $"vor {(int)diff.TotalMinutes} Min.";
            if (diff.TotalHours < 24) return $"vor {(int)diff.TotalHours} Std.";
            if (diff.TotalDays < 7) return $"vor {(int)diff.TotalDays} Tagen";
            // Weeks are truncated: 20 days gives 20 / 7 = 2.86 and so "vor 2 Wochen". From 30 days
            // on, the local date and time are shown instead.
            if (diff.TotalDays < 30) return $"vor {(int)(diff.TotalDays / 7)} Wochen";
            return Timestamp.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        }
    }

    /// <summary>
    /// Action is lower-cased with the current culture so it fits into the sentence.
    /// </summary>
    [NotMapped]
    public string FullDescription => $"{Username} hat {EntityDisplayName} {Action.ToLower()}";

    [NotMapped]
    public string BetroffenerName
    {
        get
        {
            if (string.IsNullOrEmpty(Details))
                return string.Empty;

            // Only the first ordinal, case-sensitive match of the key counts. For Details
            // "Betroffener= Lager |Modul=X", the text between the key and the next pipe is trimmed
            // to "Lager"; if no pipe follows, the rest of the string is taken.
            var start = Details.IndexOf("Betroffener=", StringComparison.Ordinal);
            if (start < 0)
                return string.Empty;

            var valueStart = start + "Betroffener=".Length;
            var pipe = Details.IndexOf('|', valueStart);
            return pipe < 0
                ? Details[valueStart..].Trim()
                : Details[valueStart..pipe].Trim();
        }
    }

    /// <summary>
    /// One of the five case-insensitive matches is enough: a deleted action, either of two severity
    /// labels, or either of two fixed color strings.
    /// </summary>
    [NotMapped]
    public bool IsCriticalForAudit =>
        string.Equals(Action, "Gelöscht", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Severity, "Wichtig", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Severity, "Kritisch", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Color, "#DC2626", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Color, "#991B1B", StringComparison.OrdinalIgnoreCase);
}
