using System.Windows.Controls;

namespace BribeRio.Installer.Views.Verwaltung;

/// <summary>
/// Die Installer-Karte der Verwaltung.
/// </summary>
public partial class InstallerBereich : UserControl
{
    /// <summary>
    /// There is no code-behind logic; the constructor only loads the XAML.
    /// </summary>
    public InstallerBereich() => InitializeComponent();
}
