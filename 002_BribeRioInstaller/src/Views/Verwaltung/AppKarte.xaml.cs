/*
 * Card view for the app in the admin area. While loaded, a background timer asks the bound
 * MainViewModel to refresh its time display every 30 seconds. Status text is announced to screen
 * readers when its binding pushes a new value. The buttons pass update, repair or earlier-version
 * installs on to the hosting MainWindow.
 */
using System.Windows;
using System.Windows.Threading;

namespace BribeRio.Installer.Views.Verwaltung
{
    public partial class AppKarte : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The timer runs only between Loaded and Unloaded, so a card removed from the tree stops
        /// refreshing.
        /// </summary>
        private readonly DispatcherTimer _uhr = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(30)
        };

        public AppKarte()
        {
            InitializeComponent();
            _uhr.Tick += (_, _) => (DataContext as MainViewModel)?.ZeitAnzeigeAktualisieren();
            Loaded += (_, _) => _uhr.Start();
            Unloaded += (_, _) => _uhr.Stop();
            // Meldung des Stichpunkts an Bildschirmleser, sobald er hereingereicht worden ist.
            StatusText.TargetUpdated += (_, _) =>
            {
                // Hidden or unloaded status text is never announced.
                if (IsLoaded && StatusText.IsVisible)
                {
                    Kopf.LiveAnsage.Melden(StatusText);
                }
            };
        }

        // Die Knöpfe geben ihre Aktion an das Hauptfenster (Update, Reparatur, frühere Fassung).
        private MainWindow? Fenster => Window.GetWindow(this) as MainWindow;
        /// <summary>
        /// If the card is not hosted in a MainWindow, this awaits a completed task and the click
        /// does nothing.
        /// </summary>
        private async void Aktualisieren_Click(object sender, RoutedEventArgs e) => await (Fenster?.AppEinspielenAsync(MainWindow.VwEinspielModus.Update) ?? Task.CompletedTask);
        private async void Reparieren_Click(object sender, RoutedEventArgs e) => await (Fenster?.AppEinspielenAsync(MainWindow.VwEinspielModus.Reparatur) ?? Task.CompletedTask);
        private async void Frueher_Click(object sender, RoutedEventArgs e) => await (Fenster?.AppEinspielenAsync(MainWindow.VwEinspielModus.FruehereVersion, FruehereFassung.Text) ?? Task.CompletedTask);
    }
}
