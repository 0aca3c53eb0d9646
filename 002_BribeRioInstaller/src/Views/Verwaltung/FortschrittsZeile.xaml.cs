using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BribeRio.Installer.Views.Kopf;

namespace BribeRio.Installer.Views.Verwaltung
{
    public partial class FortschrittsZeile : UserControl
    {
        public FortschrittsZeile()
        {
            InitializeComponent();
            // Visibility follows the DataContext's Sichtbar flag; without a DataContext the
            // binding gets no value.
            SetBinding(VisibilityProperty, new Binding("Sichtbar")
            {
                Converter = new BooleanToVisibilityConverter()
            });
            // Ändert sich der Satz, wird er angesagt, aber nur, solange die Zeile geladen und sichtbar ist.
            SatzText.TargetUpdated += (_, __) =>
            {
                // TargetUpdated only fires because the XAML sets NotifyOnTargetUpdated. The check
                // keeps hidden or unloaded rows from announcing text.
                if (IsLoaded && IsVisible)
                    LiveAnsage.Melden(Flaeche);
            };
        }
    }
}
