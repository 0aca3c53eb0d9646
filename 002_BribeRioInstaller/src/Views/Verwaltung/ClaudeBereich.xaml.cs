using System.Windows;
using System.Windows.Controls;
using BribeRio.SharedModels.Mcp;

namespace BribeRio.Installer.Views.Verwaltung
{
    /// <summary>
    /// Die Claude-Ansicht der Verwaltung.
    /// </summary>
    public partial class ClaudeBereich : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The display comes from the XAML and its bindings; the buttons hand their action to the main window.
        /// </summary>
        public ClaudeBereich() => InitializeComponent();

        private void Einrichten_Click(object sender, RoutedEventArgs e) => (Window.GetWindow(this) as MainWindow)?.ClaudeVormerken(McpWunschAktion.Einrichten);
        private void Entfernen_Click(object sender, RoutedEventArgs e) => (Window.GetWindow(this) as MainWindow)?.ClaudeVormerken(McpWunschAktion.Entfernen);
        private void Zuruecknehmen_Click(object sender, RoutedEventArgs e) => (Window.GetWindow(this) as MainWindow)?.ClaudeVormerken(null);
    }
}
