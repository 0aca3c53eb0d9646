using System.Windows.Controls;

namespace BribeRio.Installer.Views.Verwaltung
{
    /// <summary>
    /// Die Claude-Ansicht der Verwaltung.
    /// </summary>
    public partial class ClaudeBereich : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// There is no logic in the code-behind; behaviour comes from the XAML and its bindings.
        /// </summary>
        public ClaudeBereich() => InitializeComponent();
    }
}
