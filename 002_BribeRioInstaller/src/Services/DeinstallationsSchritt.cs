/*
 * Holds the observable state of one uninstall step, fixed by a key and a mandatory flag. Status,
 * message, detail and the on-restart flag can change. Each setter stores the new value and raises
 * PropertyChanged with the property's name only when the value differs, so bound views refresh
 * without redundant notifications.
 */
using System.ComponentModel;

namespace BribeRio.Installer.Services;

/// <summary>
/// Ein sichtbarer Schritt des Deinstallationsablaufs.
/// </summary>
public sealed class DeinstallationsSchritt : INotifyPropertyChanged
{
    /// <summary>
    /// Stays at the enum's default value until Status is first assigned.
    /// </summary>
    private EinrichtungsSchrittStatus _status;
    private bool _beimNeustart;
    private string _meldung = "";
    private string _detail = "";

    public DeinstallationsSchritt(string schluessel, bool pflicht)
    {
        Schluessel = schluessel;
        Pflicht = pflicht;
    }

    public string Schluessel { get; }

    public bool Pflicht { get; }

    public EinrichtungsSchrittStatus Status
    {
        get => _status;
        set
        {
            if (_status != value)
            {
                _status = value;
                Melde(nameof(Status));
            }
        }
    }

    public string Meldung
    {
        get => _meldung;
        set
        {
            if (_meldung != value)
            {
                // Null is stored as an empty string, so Meldung is never null; assigning null
                // while it is empty still counts as a change and notifies.
                _meldung = value ?? "";
                Melde(nameof(Meldung));
            }
        }
    }

    public string Detail
    {
        get => _detail;
        set
        {
            if (_detail != value)
            {
                _detail = value ?? "";
                Melde(nameof(Detail));
            }
        }
    }

    public bool BeimNeustart
    {
        get => _beimNeustart;
        set
        {
            if (_beimNeustart != value)
            {
                _beimNeustart = value;
                Melde(nameof(BeimNeustart));
            }
        }
    }

    /// <summary>
    /// For key A, a whitespace-only message gives "A: &lt;status&gt;", while a message B gives "A:
    /// &lt;status&gt; — B".
    /// </summary>
    public override string ToString()
        => string.IsNullOrWhiteSpace(Meldung)
            ? $"{Schluessel}: {Status}"
            : $"{Schluessel}: {Status} — {Meldung}";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// No event is raised when no handler is subscribed.
    /// </summary>
    private void Melde(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
