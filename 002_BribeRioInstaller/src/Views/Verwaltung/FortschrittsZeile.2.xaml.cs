using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BribeRio.Installer.Services;
using BribeRio.Installer.Views.Gemeinsam;
using BribeRio.Installer.Views.Kopf;

namespace BribeRio.Installer.Views.Verwaltung;

/// <summary>
/// Eine Fortschrittszeile: sichtbar nach <c>Sichtbar</c>; ändert sich ihr Satz,
/// wird die Fläche dem Bildschirmleser angesagt.
/// </summary>
public partial class FortschrittsZeile : UserControl
{
    public FortschrittsZeile()
    {
        InitializeComponent();
        // Sichtbarkeit folgt dem Datenkontext.
        SetBinding(VisibilityProperty, new Binding("Sichtbar")
        {
            Converter = new BooleanToVisibilityConverter(),
        });
        // Neuer Satz ⇒ Ansage, solange die Zeile geladen und sichtbar ist.
        SatzText.TargetUpdated += (_, _) =>
        {
            // Text that changes before loading or while the row is hidden is not announced. One
            // example is the first binding pass.
            if (IsLoaded && IsVisible) LiveAnsage.Melden(Flaeche);
        };
    }
}
