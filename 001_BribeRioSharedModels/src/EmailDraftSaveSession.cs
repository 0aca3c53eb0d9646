using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels;

/// <summary>
/// Speichervorgänge für einen Entwurf hintereinander ausführen: Ein zweiter Tastendruck während
/// eines laufenden Speicherns markiert nur eine Änderung. Er löst keinen eigenen Speicherlauf aus
/// und blockiert nicht die Tastatureingabe im Kundentext.
/// </summary>
public sealed class EmailDraftSaveSession
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private long version;
    private long savedVersion;
    private int epoch;
    private bool discardRequested;

    public bool IsDirty => version != savedVersion;
    public bool IsSaving { get; private set; }
    public bool IsDiscarded { get; private set; }
    public event Action? Changed;

    public void MarkChanged()
    {
        if (IsDiscarded) return;
        version++;
        Changed?.Invoke();
    }

    public void AcceptLoaded()
    {
        savedVersion = version;
        Changed?.Invoke();
    }

    /// <param name="untilCurrent">
    /// false speichert die beim Start vorliegende Fassung einmal und wartet nur bis zu ihrem Abschluss.
    /// true speichert erneut, solange während des Schreibvorgangs weitere Änderungen markiert wurden:
    /// Erst der zuletzt geänderte Text muss gespeichert sein.
    /// </param>
    public async Task<bool> SaveAsync(Func<Task> write, bool untilCurrent = false)
    {
        // Read before waiting on the gate, so a Reset during the wait makes this save return false
        // instead of writing the next draft.
        int requestedEpoch = epoch;
        await gate.WaitAsync();
        try
        {
            // DiscardAsync sets discardRequested before it queues on the gate, so saves queued
            // behind a pending discard never write.
            if (IsDiscarded || discardRequested || requestedEpoch != epoch) return false;
            while (IsDirty)
            {
                long capturedVersion = version;
                IsSaving = true;
                Changed?.Invoke();
                try
                {
                    await write();
                    // Set to the captured version, not the current one, so changes marked during
                    // write keep IsDirty true. If write throws, the draft stays dirty.
                    savedVersion = capturedVersion;
                }
                finally
                {
                    IsSaving = false;
                    Changed?.Invoke();
                }
                if (untilCurrent && !discardRequested) continue;
                break;
            }
            return !IsDirty;
        }
        finally { gate.Release(); }
    }

    public async Task DiscardAsync(Func<Task> delete)
    {
        // Set before waiting, so a running untilCurrent loop stops after its current write.
        discardRequested = true;
        await gate.WaitAsync();
        try
        {
            if (IsDiscarded) return;
            await delete();
            IsDiscarded = true;
        }
        finally { discardRequested = false; gate.Release(); Changed?.Invoke(); }
    }

    public void Reset()
    {
        if (IsSaving || discardRequested)
            throw new InvalidOperationException("A draft operation is still running.");
        epoch++;
        version = 0; savedVersion = 0; IsDiscarded = false; Changed?.Invoke();
    }
}
