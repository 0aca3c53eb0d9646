/*
 * Code-behind that only loads this panel's XAML-defined content.
 */
using System.Windows.Controls;

namespace BribeRio.Installer.Views.Verwaltung
{
    public partial class SchnittstelleBereich : UserControl
    {
        public SchnittstelleBereich()
        {
            InitializeComponent();
        }
    }
}
