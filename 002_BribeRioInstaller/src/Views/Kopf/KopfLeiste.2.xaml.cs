using System.Windows;
using System.Windows.Controls;
using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Views.Kopf;

/// <summary>
/// Die Hauptkopfleiste mit der Sprachwahl (Deutsch, Englisch, Russisch).
/// </summary>
public partial class KopfLeiste : UserControl
{
    /// <summary>
    /// There is no code-behind logic; the constructor only loads the XAML layout.
    /// </summary>
    public KopfLeiste() => InitializeComponent();
}
