/*
 * Shows a feedback row whose visibility follows Sichtbar of the data context and keeps watching
 * whichever Rueckmeldung is bound. When that object's Titel changes while it is visible, a
 * live-region event is raised on Flaeche so a screen reader announces the new text.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;
using BribeRio.Installer.ViewModels;
using BribeRio.Installer.Views.Gemeinsam;

namespace BribeRio.Installer.Views.Verwaltung;

/// <summary>
/// Die Rückmeldungszeile: ein <c>AnsageRahmen</c>, sichtbar nach <c>Sichtbar</c>;
/// wechselt der Titel einer sichtbaren Rückmeldung, wird sie angesagt.
/// </summary>
public partial class RueckmeldungsZeile : UserControl
{
    private Rueckmeldung? _beobachtet;

    public RueckmeldungsZeile()
    {
        InitializeComponent();
        SetBinding(VisibilityProperty, new Binding("Sichtbar")
        {
            Converter = new BooleanToVisibilityConverter(),
        });
        // Die jeweils gebundene Rückmeldung beobachten, damit ein neuer Titel
        // dem Bildschirmleser gemeldet wird.
        DataContextChanged += (_, e) =>
        {
            // Unhooks the previous object first, so a replaced feedback no longer calls into this
            // control.
            if (_beobachtet != null)
                _beobachtet.PropertyChanged -= Geaendert;
            // A data context that is not a Rueckmeldung leaves nothing watched.
            _beobachtet = e.NewValue as Rueckmeldung;
            if (_beobachtet != null)
                _beobachtet.PropertyChanged += Geaendert;
        };
    }

    private void Geaendert(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Rueckmeldung.Titel) ||
            _beobachtet is not { Sichtbar: true })
            return;
        // At Background priority this runs after pending data binding and layout, so the
        // announcement reads the new title.
        Dispatcher.BeginInvoke(() =>
        {
            // An existing peer is reused, otherwise one is created.
            var peer = UIElementAutomationPeer.FromElement(Flaeche)
                       ?? UIElementAutomationPeer.CreatePeerForElement(Flaeche);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }, DispatcherPriority.Background);
    }
}
