using System.Windows;
using System.Windows.Controls;
using BribeRio.Installer.ViewModels;
using BribeRio.Installer.Views.Gemeinsam;

namespace BribeRio.Installer.Views.Kopf;

/// <summary>
/// Ein dezenter Hinweisstreifen mit dem Init-, dem Offline- und dem
/// Gestoppt-Hinweis.
/// </summary>
public partial class HinweisBanner : UserControl
{
    /// <summary>
    /// Jeder Hinweis ist ein <c>AnsageRahmen</c>; wird er sichtbar, wird er
    /// dem Bildschirmleser angesagt.
    /// </summary>
    public HinweisBanner()
    {
        InitializeComponent();
        // A notice is announced only when it becomes visible, not when it hides. If several appear
        // at once, each one is announced separately.
        InitHinweis.IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) LiveAnsage.Melden(InitHinweis); };
        OfflineHinweis.IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) LiveAnsage.Melden(OfflineHinweis); };
        GestopptHinweis.IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) LiveAnsage.Melden(GestopptHinweis); };
    }
}
