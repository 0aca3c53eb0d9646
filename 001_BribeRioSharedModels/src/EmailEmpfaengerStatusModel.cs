/*
 * Maps one row of the EmailEmpfaengerStatus table to a Supabase Postgrest model whose setters
 * raise PropertyChanged, so bound views refresh. The status is held only as the raw column string
 * StatusRaw. The Status property translates it to and from EmailEmpfaengerZustellStatus on each
 * access, so no second field can drift out of step.
 */
using System;
using System.ComponentModel;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;

namespace BribeRio.SharedModels;

/// <summary>
/// Zustand EINES Empfaengers einer verschickten Mail, zugeordnet einer Versand-Protokoll-Zeile (send_log_id).
/// </summary>
[Supabase.Postgrest.Attributes.Table("EmailEmpfaengerStatus")]
public class EmailEmpfaengerStatusModel : BaseModel, INotifyPropertyChanged
{
    private int id;
    /// <summary>
    /// The false argument keeps the id out of insert payloads, so new rows are written without it.
    /// </summary>
    [PrimaryKey("id", false)] public int Id { get => id; set { id = value; OnPropertyChanged(nameof(Id)); } }

    private int firmaId;
    [Column("firma_id")] public int FirmaId { get => firmaId; set { firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

    private int sendLogId;
    [Column("send_log_id")] public int SendLogId { get => sendLogId; set { sendLogId = value; OnPropertyChanged(nameof(SendLogId)); } }

    private string empfaenger = "";
    [Column("empfaenger")] public string Empfaenger { get => empfaenger; set { empfaenger = value; OnPropertyChanged(nameof(Empfaenger)); } }

    /// <summary>
    /// New rows start with "To" as the type and "Versendet" as the status until a caller sets
    /// something else.
    /// </summary>
    private string typ = "To";
    [Column("typ")] public string Typ { get => typ; set { typ = value; OnPropertyChanged(nameof(Typ)); } }

    private string status = "Versendet";
    /// <summary>
    /// Raises change events for both StatusRaw and Status. Status has no field of its own and is
    /// derived from this string, so a binding to Status would otherwise keep showing the old value.
    /// </summary>
    [Column("status")] public string StatusRaw { get => status; set { status = value; OnPropertyChanged(nameof(StatusRaw)); OnPropertyChanged(nameof(Status)); } }

    private string smtpStatusCode;
    [Column("smtp_status_code")] public string SmtpStatusCode { get => smtpStatusCode; set { smtpStatusCode = value; OnPropertyChanged(nameof(SmtpStatusCode)); } }

    private string diagnoseText;
    [Column("diagnose_text")] public string DiagnoseText { get => diagnoseText; set { diagnoseText = value; OnPropertyChanged(nameof(DiagnoseText)); } }

    private int? bounceEmailId;
    [Column("bounce_email_id")] public int? BounceEmailId { get => bounceEmailId; set { bounceEmailId = value; OnPropertyChanged(nameof(BounceEmailId)); } }

    private string providerEventId;
    [Column("provider_event_id")] public string ProviderEventId { get => providerEventId; set { providerEventId = value; OnPropertyChanged(nameof(ProviderEventId)); } }

    private DateTime versendetAt;
    [Column("versendet_at")] public DateTime VersendetAt { get => versendetAt; set { versendetAt = value; OnPropertyChanged(nameof(VersendetAt)); } }

    private DateTime? letzterEventAt;
    [Column("letzter_event_at")] public DateTime? LetzterEventAt { get => letzterEventAt; set { letzterEventAt = value; OnPropertyChanged(nameof(LetzterEventAt)); } }

    /// <summary>
    /// Excluded from Newtonsoft.Json serialization, so only the status column string goes to the
    /// table.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public EmailEmpfaengerZustellStatus Status
    {
        // Parsing ignores case, so "versendet" yields Versendet. Text that matches no enum member,
        // and null, fall back to Versendet instead of throwing.
        get => Enum.TryParse<EmailEmpfaengerZustellStatus>(this.StatusRaw, true, out var status)
            ? status
            : EmailEmpfaengerZustellStatus.Versendet;
        // Writes the enum name back into StatusRaw, whose setter then raises both change events.
        set => this.StatusRaw = value.ToString();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
