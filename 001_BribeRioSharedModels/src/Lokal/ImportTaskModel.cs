/*
 * Holds the observable state of one import run for data binding. Each setter stores its value and
 * raises PropertyChanged for itself and for any derived read-only property that reads it, such as
 * PhaseText, ProgressText or PercentTimeToStart. The caller updates phase, counts and current item
 * while the run proceeds, then calls MarkCompleted, which sets the final flags, phase and time
 * before raising TaskCompletedEvent. StartIn and PercentTimeToStart read the clock on every get,
 * so a view shows new values only when Tick raises their notifications.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace BribeRio.SharedModels.Lokal;

/// <summary>
/// Darstellung einer laufenden (oder abgeschlossenen) eBay-Synchronisation.
/// </summary>
public sealed class ImportTaskModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>
    /// Raised by MarkCompleted after all final properties are set, so handlers already see the end
    /// phase and CompeletedAt.
    /// </summary>
    public event EventHandler? TaskCompletedEvent;

    private string _taskName = "";
    public string TaskName { get => _taskName; set { _taskName = value; OnPropertyChanged(); } }

    private string _taskDescription = "";
    public string TaskDescription { get => _taskDescription; set { _taskDescription = value; OnPropertyChanged(); } }

    private DateTime _start;
    public DateTime Start { get => _start; set { _start = value; OnPropertyChanged(); } }
    private DateTime? _completedAt;
    public DateTime? CompeletedAt { get => _completedAt; set { _completedAt = value; OnPropertyChanged(); } }

    private bool _isCompleted;
    public bool IsCompleted { get => _isCompleted; set { _isCompleted = value; OnPropertyChanged(); } }

    private bool _isCanceled;
    public bool IsCanceled { get => _isCanceled; set { _isCanceled = value; OnPropertyChanged(); } }

    private ImportPhase _phase = ImportPhase.Upcoming;
    /// <summary>
    /// PhaseText depends only on Phase, so it must be raised here for bound labels to update.
    /// </summary>
    public ImportPhase Phase { get => _phase; set { _phase = value; OnPropertyChanged(); OnPropertyChanged(nameof(PhaseText)); } }

    /// <summary>Anzeigetext der aktuellen Phase.</summary>
    public string PhaseText => Phase switch
    {
        ImportPhase.Upcoming             => "Demnächst",
        ImportPhase.FetchingFromEbay     => "Hole Daten von eBay …",
        ImportPhase.BuildingModels       => "Erzeuge Produkt-Modelle …",
        ImportPhase.SavingBatchFiles     => "Speichere Zwischenstände …",
        ImportPhase.WritingDatabase      => "Speichere in Datenbank …",
        ImportPhase.Finished             => "Fertig",
        ImportPhase.Canceled             => "Abgebrochen",
        ImportPhase.Failed               => "Fehler",
        _                                => Phase.ToString()
    };

    private int _totalCount;
    public int TotalCount { get => _totalCount; set { _totalCount = value; OnPropertyChanged(); OnPropertyChanged(nameof(ProgressText)); } }

    private int _processedCount;
    /// <summary>Anzahl verarbeiteter Artikel aus eBay.</summary>
    public int ProcessedCount
    {
        get => _processedCount;
        // ProgressPercent is raised here as well. It is capped at 100, so 150 processed of 120
        // total gives 125, which is shown as 100.
        set { _processedCount = value; OnPropertyChanged(); OnPropertyChanged(nameof(ProgressPercent)); OnPropertyChanged(nameof(ProgressText)); }
    }

    /// <summary>0–100. 0 wenn unbekannt (TotalCount&lt;=0).</summary>
    public double ProgressPercent => TotalCount > 0 ? Math.Min(100, ProcessedCount * 100.0 / TotalCount) : 0;
    /// <summary>
    /// With TotalCount 0 or less, only the processed count is shown, e.g. "37 verarbeitet".
    /// </summary>
    public string ProgressText => TotalCount > 0 ? $"{ProcessedCount} / {TotalCount}" : $"{ProcessedCount} verarbeitet";

    private string _currentItemId = "";
    public string CurrentItemId { get => _currentItemId; set { _currentItemId = value; OnPropertyChanged(); } }
    private string _currentItemTitle = "";
    public string CurrentItemTitle { get => _currentItemTitle; set { _currentItemTitle = value; OnPropertyChanged(); } }

    // Letzte Items als Anzeige-Liste, neueste zuerst, höchstens LastItemsMax Einträge.
    public ObservableCollection<string> LastItems { get; } = new ObservableCollection<string>();
    public int LastItemsMax { get; set; } = 12;
    /// <summary>
    /// The newest entry goes to index 0 and the oldest entries are removed from the end until at
    /// most LastItemsMax remain. With LastItemsMax 0, the list is empty after each push.
    /// </summary>
    public void PushLastItem(string text)
    {
        LastItems.Insert(0, text);
        while (LastItems.Count > LastItemsMax) LastItems.RemoveAt(LastItems.Count - 1);
        OnPropertyChanged(nameof(LastItems));
    }

    private int _errorCount;
    public int ErrorCount { get => _errorCount; set { _errorCount = value; OnPropertyChanged(); } }

    private string _lastError = "";
    public string LastError { get => _lastError; set { _lastError = value; OnPropertyChanged(); } }

    private DateTime _startedAt = DateTime.Now;
    /// <summary>Wann die Task tatsächlich gestartet wurde (für Laufzeitanzeige).</summary>
    public DateTime StartedAt { get => _startedAt; set { _startedAt = value; OnPropertyChanged(); OnPropertyChanged(nameof(ElapsedText)); } }
    /// <summary>
    /// Computed from the current clock on every read, but change notifications for it are raised
    /// only when StartedAt is set.
    /// </summary>
    public string ElapsedText => $"{DateTime.Now - StartedAt:hh\\:mm\\:ss}";

    /// <summary>
    /// Canceled takes precedence over failed when choosing the phase. IsCompleted is true only when
    /// neither flag is passed.
    /// </summary>
    public void MarkCompleted(bool canceled = false, bool failed = false)
    {
        IsCanceled = canceled;
        IsCompleted = !canceled && !failed;
        Phase = canceled ? ImportPhase.Canceled
              : failed   ? ImportPhase.Failed
              : ImportPhase.Finished;
        CompeletedAt = DateTime.Now;
        TaskCompletedEvent?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>IDs der Artikel, die in dieser Sitzung importiert wurden.</summary>
    public System.Collections.Generic.List<int> ImportedProductIds { get; set; } = new();

    private DateTime _createdAt = DateTime.Now;
    public DateTime CreatedAt { get => _createdAt; set { _createdAt = value; OnPropertyChanged(); OnPropertyChanged(nameof(PercentTimeToStart)); } }

    /// <summary>
    /// Time remaining until Start, clamped to zero once Start has passed.
    /// </summary>
    public TimeSpan StartIn
    {
        get
        {
            var d = Start - DateTime.Now;
            return d < TimeSpan.Zero ? TimeSpan.Zero : d;
        }
    }

    /// <summary>
    /// Share of the wait from CreatedAt to Start that has passed. For example, with CreatedAt
    /// 10:00, Start 10:10 and now 10:04, total is 10 min and elapsed is 6 min, so done is 4 min,
    /// giving 40. A start at or before creation, or one already reached, gives 100.
    /// </summary>
    public double PercentTimeToStart
    {
        get
        {
            var total = Start - CreatedAt;
            if (total <= TimeSpan.Zero) return 100;
            var elapsed = Start - DateTime.Now;
            if (elapsed <= TimeSpan.Zero) return 100;
            var done = total - elapsed;
            var p = done.TotalMilliseconds * 100 / total.TotalMilliseconds;
            if (p < 0) p = 0;
            if (p > 100) p = 100;
            return p;
        }
    }

    /// <summary>
    /// Meant to be called periodically, since the two time-based values change without any setter
    /// being called.
    /// </summary>
    public void Tick()
    {
        OnPropertyChanged(nameof(StartIn));
        OnPropertyChanged(nameof(PercentTimeToStart));
    }
}
