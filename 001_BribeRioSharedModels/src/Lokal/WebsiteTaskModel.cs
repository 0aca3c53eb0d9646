/*
 * Holds the bindable state of one website task, following the same setter pattern as
 * ImportTaskModel: each setter stores the value and raises PropertyChanged for itself and for
 * dependent read-only properties. Status drives StatusText, IsRunning and IsDone, and Total and
 * Processed drive ProgressText.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace BribeRio.SharedModels.Lokal;

/// <summary>
/// Eine Website-Aufgabe mit Status, Fortschritt und Ergebniszählern.
/// Nutzt dasselbe Muster wie <see cref="ImportTaskModel"/>.
/// </summary>
public sealed class WebsiteTaskModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Fixed when the object is constructed and read-only, so it raises no notification.
    /// </summary>
    public DateTime CreatedAt { get; } = DateTime.Now;

    private string _title = string.Empty;
    public string Title { get => _title; set { _title = value; Raise(); } }

    private string _description = string.Empty;
    public string Description { get => _description; set { _description = value; Raise(); } }

    private WebsiteTaskStatus _status = WebsiteTaskStatus.Pending;
    public WebsiteTaskStatus Status
    {
        get => _status;
        // All three derived properties read Status, so each needs its own notification.
        set { _status = value; Raise(); Raise(nameof(StatusText)); Raise(nameof(IsRunning)); Raise(nameof(IsDone)); }
    }

    public string StatusText => Status switch
    {
        WebsiteTaskStatus.Pending      => "Wartet …",
        WebsiteTaskStatus.Running      => "Läuft …",
        WebsiteTaskStatus.Success      => "Erfolgreich",
        WebsiteTaskStatus.PartialError => "Teilweise Fehler",
        WebsiteTaskStatus.Failed       => "Fehler",
        _                              => Status.ToString()
    };

    /// <summary>
    /// Pending counts as running too, so IsDone is true only for Success, PartialError, Failed or
    /// any other status value.
    /// </summary>
    public bool IsRunning => Status == WebsiteTaskStatus.Pending || Status == WebsiteTaskStatus.Running;
    public bool IsDone => !IsRunning;

    private int _total;
    public int Total { get => _total; set { _total = value; Raise(); Raise(nameof(ProgressText)); } }

    private int _processed;
    public int Processed { get => _processed; set { _processed = value; Raise(); Raise(nameof(ProgressText)); } }
    /// <summary>
    /// Empty when Total is 0 or less, so no progress text is shown before the total is known.
    /// </summary>
    public string ProgressText => Total > 0 ? $"{Processed} / {Total}" : string.Empty;

    private int _ok;
    /// <summary>
    /// Ok, Failed and NotFound are set independently; nothing here ties their sum to Processed.
    /// </summary>
    public int Ok { get => _ok; set { _ok = value; Raise(); } }

    private int _failed;
    public int Failed { get => _failed; set { _failed = value; Raise(); } }

    private int _notFound;
    public int NotFound { get => _notFound; set { _notFound = value; Raise(); } }

    private string? _lastError;
    public string? LastError { get => _lastError; set { _lastError = value; Raise(); } }

    private DateTime? _completedAt;
    public DateTime? CompletedAt { get => _completedAt; set { _completedAt = value; Raise(); } }
}
