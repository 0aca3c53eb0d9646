/*
 * A row that is visible only while its Rueckmeldung's Sichtbar is true and that announces each new
 * title as a live-region change. It keeps the current DataContext in _beobachtet and moves its
 * PropertyChanged handler whenever the context changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using BribeRio.Installer.Views.Gemeinsam;

namespace BribeRio.Installer.Views.Verwaltung {
    public partial class RueckmeldungsZeile : UserControl {
        private Rueckmeldung? _beobachtet;

        public RueckmeldungsZeile() {
            InitializeComponent();
            SetBinding(VisibilityProperty,
                       new Binding(nameof(Rueckmeldung.Sichtbar)) {
                           Converter = new BooleanToVisibilityConverter()
                       });
            DataContextChanged += (_, e) => {
                // Unhooking the old object first stops a replaced Rueckmeldung from triggering
                // announcements here; a context that is not a Rueckmeldung leaves nothing
                // subscribed.
                if (_beobachtet != null) _beobachtet.PropertyChanged -= Geaendert;
                _beobachtet = e.NewValue as Rueckmeldung;
                if (_beobachtet != null) _beobachtet.PropertyChanged += Geaendert;
            };
        }

        private void Geaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName != nameof(Rueckmeldung.Titel) || _beobachtet is not { Sichtbar: true })
                return;
            // Background priority lets the announcement run after pending layout and rendering of
            // the new title.
            Dispatcher.BeginInvoke(new Action(() => {
                var automationsPeer = System.Windows.Automation.Peers.UIElementAutomationPeer
                                          .FromElement(Flaeche)
                                      ?? System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(Flaeche);
                automationsPeer?.RaiseAutomationEvent(
                    System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
            }), DispatcherPriority.Background);
        }
    }
}
