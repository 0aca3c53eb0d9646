using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BribeRio.Installer.Views
{
    public partial class Fussleiste : UserControl
    {
        public Fussleiste()
        {
            InitializeComponent();
            // Ändert sich der Satz oder wird die Leiste sichtbar, wird angesagt.
            SatzText.TargetUpdated += (_, _) => Ansagen();
            IsVisibleChanged += (_, e) => { if (e.NewValue is true) Ansagen(); };
        }

        /// <summary>
        /// TargetUpdated only fires for a binding that has NotifyOnTargetUpdated set.
        /// </summary>
        private void Ansagen()
        {
            // Nur ansagen, wenn die Leiste geladen und sichtbar ist und der
            // Fußbalken angezeigt wird.
            if (IsLoaded && IsVisible && DataContext is MainViewModel vm && vm.FussBalkenSichtbar)
            {
                // The whole Flaeche is announced, not only the changed sentence.
                Kopf.LiveAnsage.Melden(Flaeche);
            }
        }
    }
}
