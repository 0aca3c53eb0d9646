using System.Windows;
using System.Windows.Controls;

namespace BribeRio.Installer.Views.Verwaltung;

/// <summary>
/// Die zugeklappte Extras-Zeile unten mit der Versionsbeschriftung des Installers.
/// </summary>
public partial class ExtrasBereich : UserControl
{
    /// <summary>
    /// There is no code-behind logic; the layout and the version label come from the XAML.
    /// </summary>
    public ExtrasBereich()
    {
        InitializeComponent();
    }
}
