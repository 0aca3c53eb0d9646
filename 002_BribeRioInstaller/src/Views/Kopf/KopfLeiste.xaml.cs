/*
 * Code-behind for the header bar that only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Views.Kopf {
    public partial class KopfLeiste : UserControl {
        public KopfLeiste() {
            InitializeComponent();
        }
    }
}
