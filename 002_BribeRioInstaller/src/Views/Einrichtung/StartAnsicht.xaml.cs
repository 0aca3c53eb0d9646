/*
 * Code-behind for the start page, following the MainViewModel that arrives as DataContext. It
 * listens to the view model's property changes and its start-obstacle event, scrolls sections that
 * have just opened into view, and raises screen-reader announcements. Work is queued on the
 * Dispatcher at chosen priorities so layout and bindings settle first. It also moves focus to the
 * selected tile when the page becomes visible, and lets arrow keys switch between the two tiles
 * while the view model is not busy.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BribeRio.Installer.ViewModels;
using BribeRio.Installer.ViewModels.Einrichtung;
using BribeRio.Installer.Views.Gemeinsam;

namespace BribeRio.Installer.Views.Einrichtung
{
    /// <summary>
    /// Das Herzstück des Installers: zwei gleichberechtigte Kacheln, die
    /// Systemprüfung, der Was-wird-gemacht-Aufklapper und die Experten-Karte.
    /// </summary>
    public partial class StartAnsicht : UserControl
    {
        private MainViewModel _vm;

        public StartAnsicht()
        {
            InitializeComponent();

            // Any DataContext that is not a MainViewModel becomes null, which only unsubscribes
            // from the previous one.
            DataContextChanged += (_, e) => Anbinden(e.NewValue as MainViewModel);

            // Bekommt die Seite Sichtbarkeit, wandert der Fokus auf die
            // gewählte Kachel.
            Seite.IsVisibleChanged += (_, e) =>
            {
                if (e.NewValue is true)
                {
                    // Input priority runs after pending layout and render work, so the tiles can
                    // take focus.
                    Dispatcher.BeginInvoke(DispatcherPriority.Input,
                        (Action)GewaehlteKachelFokussieren);
                }
            };

            // Pfeiltasten wählen die andere Kachel und nehmen den Fokus mit.
            KachelKomplett.PreviewKeyDown += KachelTaste;
            KachelArbeitsplatz.PreviewKeyDown += KachelTaste;
        }

        private void Anbinden(MainViewModel vm)
        {
            // The old view model is detached first; otherwise it would keep driving this view and
            // keep it referenced through its events.
            if (_vm != null)
            {
                _vm.PropertyChanged -= VmGeaendert;
                _vm.StartHindernisZeigen -= HindernisZeigen;
            }

            _vm = vm;

            if (_vm != null)
            {
                _vm.PropertyChanged += VmGeaendert;
                _vm.StartHindernisZeigen += HindernisZeigen;
            }
        }

        // ---------- ungefragt aufklappen ----------

        private void VmGeaendert(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_vm == null)
            {
                return;
            }

            switch (e.PropertyName)
            {
                // The when clauses react only when a flag turns true; closing a section scrolls
                // nothing.
                case nameof(MainViewModel.ExpertSichtbar) when _vm.ExpertSichtbar:
                    InDieSicht(ExpertenKarte);
                    break;
                case nameof(MainViewModel.PruefungOffen) when _vm.PruefungOffen:
                    InDieSicht(Pruefung);
                    break;
                case nameof(MainViewModel.StartWasOffen) when _vm.StartWasOffen:
                    InDieSicht(WasAufklapper);
                    break;
                case nameof(MainViewModel.PruefungKopfText):
                    // Every change of the header text is announced, at Background priority so the
                    // bound text has already updated.
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)Pruefung.Ansagen);
                    break;
                case nameof(MainViewModel.InstallerTestResultVisible) when _vm.InstallerTestResultVisible:
                    // Erst im Hintergrund, sonst kommt die Ansage vor dem fertigen Ergebnis.
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => Ansagen(TestTitel)));
                    break;
            }
        }

        private void HindernisZeigen(object sender, StartHindernis hindernis)
        {
            switch (hindernis)
            {
                case StartHindernis.Blocker:
                    // Der Kopf springt erst nach dem Aufklappen an seinen Platz
                    // und ist davor noch nicht am Anfang des Baums.
                    InDieSicht(Pruefung, () =>
                    {
                        Pruefung.KopfFokussieren();
                        Pruefung.Ansagen();
                    });
                    break;

                case StartHindernis.Datenbankname:
                    // Ohne die Experten-Karte gibt es auf dieser Seite kein
                    // bearbeitbares Feld, also kann man nichts fokussieren.
                    InDieSicht(ExpertenKarte, Formular.DatenbankFokussieren);
                    break;
            }
        }

        private void InDieSicht(FrameworkElement element, Action danach = null)
        {
            // Loaded priority runs after layout. An element that is still not visible is skipped,
            // and so is the follow-up action.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
            {
                if (!element.IsVisible)
                {
                    return;
                }

                element.BringIntoView();
                danach?.Invoke();
            }));
        }

        // ---------- Adressen ----------

        /// <summary>Öffnet die Adresse, die <see cref="StartAdressen.Fuer"/> dem Namen im Tag des Links zuordnet.</summary>
        private void Adresse_Click(object sender, RoutedEventArgs e)
            => Dialoge.OeffnenAnbieten.Link(Window.GetWindow(this), StartAdressen.Fuer(((FrameworkContentElement)sender).Tag as string ?? "") ?? "");

        // ---------- Fokus ----------

        private void GewaehlteKachelFokussieren()
        {
            // Does nothing while the page is hidden or while focus is already inside this view, so
            // a control the user chose keeps its focus.
            if (!Seite.IsVisible || IsKeyboardFocusWithin)
            {
                return;
            }

            (KachelArbeitsplatz.IsChecked == true ? (UIElement)KachelArbeitsplatz
                                                  : KachelKomplett).Focus();
        }

        private void KachelTaste(object sender, KeyEventArgs e)
        {
            // With no view model or while busy, keys pass through unhandled.
            if (_vm == null || !_vm.IsNotBusy)
            {
                return;
            }

            // Example: Right on Komplett checks and focuses Arbeitsplatz and marks the key
            // handled. Right on Arbeitsplatz finds the sender as target and returns, leaving the
            // key to normal handling.
            var ziel = e.Key switch
            {
                Key.Left or Key.Up => KachelKomplett,
                Key.Right or Key.Down => KachelArbeitsplatz,
                _ => null,
            };

            if (ziel == null || ziel == sender)
            {
                return;
            }

            ziel.IsChecked = true;
            ziel.Focus();
            e.Handled = true;
        }

        // ---------- Bildschirmleser ----------

        internal static void Ansagen(UIElement element)
        {
            // Without a listener for LiveRegionChanged, no peer is created and nothing is raised.
            if (element == null || !AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
            {
                return;
            }

            // Reuses an existing automation peer or creates one for the element.
            var peer = UIElementAutomationPeer.FromElement(element)
                       ?? UIElementAutomationPeer.CreatePeerForElement(element);

            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }
}
