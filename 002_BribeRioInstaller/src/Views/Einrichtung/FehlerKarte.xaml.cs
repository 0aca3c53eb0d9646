using System.Windows;
using System.Windows.Controls;
using BribeRio.Installer.Views.Kopf;

namespace BribeRio.Installer.Views.Einrichtung;

/// <summary>
/// Die Karte für einen Fehler. Sobald sie sichtbar wird, meldet sie sich der
/// Live-Ansage.
/// </summary>
public partial class FehlerKarte : UserControl
{
    public FehlerKarte()
    {
        InitializeComponent();
        // Announces each time the card becomes visible, not when it hides. A card shown again is
        // announced again.
        Karte.IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue)
            {
                LiveAnsage.Melden(Karte);
            }
        };
    }
}
