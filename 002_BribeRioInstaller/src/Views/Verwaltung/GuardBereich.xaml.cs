/*
 * User control whose constructor does nothing but load its XAML markup.
 */
using System.Windows.Controls;

namespace BribeRio.Installer.Views.Verwaltung
{
    public partial class GuardBereich : UserControl
    {
        public GuardBereich()
        {
            InitializeComponent();
        }
    }
}
