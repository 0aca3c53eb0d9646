using System.Windows;
using System.Windows.Controls;

namespace BribeRio.Installer.Views.Gemeinsam;

/// <summary>
/// Das Formular für die Verbindung zum SQL-Server: Instanz, Datenbank,
/// Anmeldung und Kennwort.
/// </summary>
public partial class SqlVerbindungFormular : UserControl
{
    public SqlVerbindungFormular()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Setzt den Fokus in das Feld der Datenbank und markiert seinen Inhalt.
    /// </summary>
    public void DatenbankFokussieren()
    {
        txtDatenbank.Focus();
        // Selecting the whole name lets typing replace it at once.
        txtDatenbank.SelectAll();
    }

    /// <summary>
    /// Gibt das eingegebene Kennwort an das ViewModel weiter; das Kennwort
    /// einer PasswordBox lässt sich nicht binden.
    /// </summary>
    private void PbPasswort_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Without a MainViewModel as data context, the password is not passed on.
        if (DataContext is MainViewModel vm
            && sender is PasswordBox pb)
        {
            vm.InstallerSqlPassword = pb.Password;
        }
    }
}
