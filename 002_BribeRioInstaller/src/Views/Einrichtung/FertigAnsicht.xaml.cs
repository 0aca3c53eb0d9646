/*
 * Watches the view model set as DataContext and, once its phase becomes Fertig, announces the
 * header area to the live announcer and moves keyboard focus to the start button, or to the main
 * close button if the start button is hidden. The subscription follows DataContext changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BribeRio.Installer.Views.Kopf;

namespace BribeRio.Installer.Views.Einrichtung;

/// <summary>
/// Die Station nach der Einrichtung. Ist sie erreicht, meldet sich die
/// Kopffläche der Live-Ansage, und der Fokus geht an den ersten sichtbaren
/// Knopf.
/// </summary>
public partial class FertigAnsicht : UserControl
{
    private MainViewModel? _vm;

    public FertigAnsicht()
    {
        InitializeComponent();
        // Unsubscribing from the previous model first keeps a replaced view model from still
        // driving focus and announcements in this view.
        DataContextChanged += (_, _) =>
        {
            if (_vm is not null)
            {
                _vm.PropertyChanged -= VmGeaendert;
            }

            _vm = DataContext as MainViewModel;
            if (_vm is not null)
            {
                _vm.PropertyChanged += VmGeaendert;
            }
        };
    }

    private void VmGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.Phase) || _vm?.Phase != EinrichtungsPhase.Fertig)
        {
            return;
        }

        // Deferred at Input priority so layout and visibility bindings have caught up with the new
        // phase before IsVisible is checked.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(() =>
        {
            LiveAnsage.Melden(KopfFlaeche);
            if (KnopfStarten.IsVisible)
            {
                KnopfStarten.Focus();
            }
            else if (KnopfSchliessenHaupt.IsVisible)
            {
                KnopfSchliessenHaupt.Focus();
            }
        }));
    }
}
