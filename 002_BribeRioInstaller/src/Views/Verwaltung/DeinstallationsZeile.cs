/*
 * Wraps one uninstall step for display: it re-raises every change of the step and adds the derived
 * texts that depend on it. StatusText and Tag are computed from the step's Status, with
 * BeimNeustart also feeding StatusText, so a change of either is raised again under those names.
 * Titel and StatusText are looked up through the shared InstallerSprache, and SpracheGewechselt
 * must be called from outside for them to refresh after a language switch.
 */
using System.ComponentModel;
using System.Windows;
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;
using BribeRio.Installer.ViewModels;

namespace BribeRio.Installer.Views.Verwaltung;

/// <summary>
/// Eine Zeile im Deinstallations-Fortschritt.
/// </summary>
public sealed class DeinstallationsZeile : INotifyPropertyChanged
{
    private readonly DeinstallationsSchritt _schritt;

    public DeinstallationsZeile(DeinstallationsSchritt schritt)
    {
        _schritt = schritt;
        // Each change is forwarded under the same name, so bindings to Status, Meldung and Detail
        // update. A null name becomes "", which WPF reads as all properties changed.
        _schritt.PropertyChanged += (_, e) =>
        {
            Melde(e.PropertyName ?? "");
            // StatusText and Tag hold no stored value; they are recomputed from Status, so
            // bindings only refresh if their names are raised here too.
            if (e.PropertyName == nameof(DeinstallationsSchritt.Status))
            {
                Melde(nameof(StatusText));
                Melde(nameof(Tag));
            }
            // BeimNeustart only changes the text for a finished step, where it picks the restart
            // text over the plain finished text.
            if (e.PropertyName == nameof(DeinstallationsSchritt.BeimNeustart))
                Melde(nameof(StatusText));
        };
    }

    private static InstallerSprache S => InstallerSprache.Instanz;

    /// <summary>Schlüssel des Schritts.</summary>
    public string Schluessel => _schritt.Schluessel;

    public EinrichtungsSchrittStatus Status => _schritt.Status;
    public string Meldung => _schritt.Meldung;

    /// <summary>Zusatz der Zeile: bei Fehlern der Diagnose-Befund.</summary>
    public string Detail => _schritt.Detail;
    public bool HatMeldung => !string.IsNullOrWhiteSpace(_schritt.Meldung);

    /// <summary>
    /// The resource key is the fixed prefix plus the step key, e.g. Schluessel "Dienst" gives
    /// "Verwaltung.Deinstallieren.Schritt.Dienst".
    /// </summary>
    public string Titel => S.T("Verwaltung.Deinstallieren.Schritt." + _schritt.Schluessel);

    /// <summary>Der Stand als Wort — nie nur Farbe.</summary>
    public string StatusText => _schritt.Status switch
    {
        EinrichtungsSchrittStatus.Laeuft         => S.T("Verwaltung.Deinstallieren.Stand.Laeuft"),
        EinrichtungsSchrittStatus.Fertig         => _schritt.BeimNeustart
            ? S.T("Verwaltung.Deinstallieren.Stand.Neustart")
            : S.T("Verwaltung.Deinstallieren.Stand.Fertig"),
        EinrichtungsSchrittStatus.Uebersprungen  =>
            S.T("Verwaltung.Deinstallieren.Stand.Uebersprungen"),
        EinrichtungsSchrittStatus.Fehler         => S.T("Verwaltung.Deinstallieren.Stand.Fehler"),
        _                                        => S.T("Verwaltung.Deinstallieren.Stand.Offen"),
    };

    /// <summary>
    /// Fertig and Uebersprungen share "Erledigt". Any status not listed falls to "Offen".
    /// </summary>
    public string Tag => _schritt.Status switch
    {
        EinrichtungsSchrittStatus.Laeuft        => "Aktiv",
        EinrichtungsSchrittStatus.Fertig        => "Erledigt",
        EinrichtungsSchrittStatus.Uebersprungen => "Erledigt",
        EinrichtungsSchrittStatus.Fehler        => "Fehler",
        _                                       => "Offen",
    };

    /// <summary>
    /// Titel and StatusText are the only properties read through InstallerSprache. This row does
    /// not listen for language changes itself.
    /// </summary>
    public void SpracheGewechselt()
    {
        Melde(nameof(Titel));
        Melde(nameof(StatusText));
    }

    /// <summary>
    /// Gives e.g. the title, a dash and the state word in one line.
    /// </summary>
    public override string ToString() => Titel + " — " + StatusText;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Melde(string name) => PropertyChanged?.Invoke(this, new(name));
}
