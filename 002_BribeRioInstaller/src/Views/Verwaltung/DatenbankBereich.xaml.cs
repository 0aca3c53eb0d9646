/*
 * Database section of the admin area whose log text box keeps its newest lines in view.
 */
using System.Windows;
using System.Windows.Controls;

namespace BribeRio.Installer.Views.Verwaltung
{
    public partial class DatenbankBereich : System.Windows.Controls.UserControl
    {
        public DatenbankBereich()
        {
            InitializeComponent();
            // Wird das Protokoll sichtbar, nach dem Laden ans Ende scrollen.
            Protokoll.IsVisibleChanged += (_, _) =>
            {
                if (Protokoll.IsVisible)
                {
                    // Queued at Loaded priority so the scroll runs after the now visible box has
                    // been laid out.
                    Dispatcher.BeginInvoke(new Action(Protokoll.ScrollToEnd), System.Windows.Threading.DispatcherPriority.Loaded);
                }
            };
        }

        private void Protokoll_TextChanged(object sender, TextChangedEventArgs e)
        {
            Protokoll.ScrollToEnd();
        }
    }
}
