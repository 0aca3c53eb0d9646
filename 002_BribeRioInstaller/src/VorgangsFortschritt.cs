/*
 * Bindable progress state for a long operation. Setters raise PropertyChanged only when a value
 * actually changes. Zeigen fills every field for a new operation, and Zuruecksetzen hides and
 * clears them. A negative Prozent means an indeterminate bar, and ProzentWert and Unbestimmt are
 * derived from it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRio.Installer;

/// <summary>
/// Anzeige eines laufenden längeren Vorgangs: Satz für den Menschen, Balken für
/// den Stand. Prozentwert -1 heißt: unbestimmt.
/// </summary>
public sealed class VorgangsFortschritt : INotifyPropertyChanged
{
    private bool _sichtbar;
    public bool Sichtbar
    {
        get => _sichtbar;
        set => Setze(ref _sichtbar, value);
    }
    public string Titel
    {
        get => _titel;
        set => Setze(ref _titel, value ?? "");
    }
    private string _titel = "";
    public string Satz
    {
        get => _satz;
        set => Setze(ref _satz, value ?? "");
    }
    private string _satz = "";
    private double _prozent = -1;
    public double Prozent
    {
        get => _prozent;
        set
        {
            // Changes smaller than 0.01 are ignored, so 42.004 after 42 raises no events.
            // ProzentWert and Unbestimmt have no setters, so they are notified together with
            // Prozent.
            if (Math.Abs(_prozent - value) < 0.01)
            {
                return;
            }

            _prozent = value;
            OnPropertyChanged(nameof(Prozent));
            OnPropertyChanged(nameof(ProzentWert));
            OnPropertyChanged(nameof(Unbestimmt));
        }
    }
    /// <summary>Was der Balken anzeigt: 0 bei unbestimmt, sonst 0–100.</summary>
    public double ProzentWert => _prozent < 0 ? 0 : Math.Min(100, _prozent);
    /// <summary>Balken ohne festen Wert.</summary>
    public bool Unbestimmt => _prozent < 0;

    /// <summary>
    /// Zusätzliche Angabe zum laufenden Schritt; leer nach Zeigen und Zuruecksetzen.
    /// </summary>
    private string _detail = "";
    public string Detail
    {
        get => _detail;
        set => Setze(ref _detail, value ?? "");
    }

    private bool _kannAbbrechen;
    public bool KannAbbrechen
    {
        get => _kannAbbrechen;
        set => Setze(ref _kannAbbrechen, value);
    }

    /// <summary>
    /// Detail is cleared so a note from the previous operation does not carry over. Sichtbar is set
    /// last, once the other fields hold the new values.
    /// </summary>
    public void Zeigen(string titel, string satz, double prozent = -1, bool kannAbbrechen = true)
    {
        Titel = titel;
        Satz = satz;
        Prozent = prozent;
        Detail = "";
        KannAbbrechen = kannAbbrechen;
        Sichtbar = true;
    }

    public void Zuruecksetzen()
    {
        // Hides first, then clears. KannAbbrechen ends false, unlike the Zeigen default.
        Sichtbar = false;
        Titel = "";
        Satz = "";
        Detail = "";
        Prozent = -1;
        KannAbbrechen = false;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>
    /// CallerMemberName supplies the property name, so each setter raises the event for itself.
    /// </summary>
    private void Setze<T>(ref T feld, T wert, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(feld, wert))
        {
            return;
        }

        feld = wert;
        OnPropertyChanged(name);
    }
}
