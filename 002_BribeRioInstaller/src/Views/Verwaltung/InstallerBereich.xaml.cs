/*
 * Code-behind of a user control; construction merely loads the layout from XAML.
 */
using System.Windows.Controls;

namespace BribeRio.Installer.Views.Verwaltung
{
    public partial class InstallerBereich : UserControl
    {
        public InstallerBereich()
        {
            InitializeComponent();
        }
    }
}
