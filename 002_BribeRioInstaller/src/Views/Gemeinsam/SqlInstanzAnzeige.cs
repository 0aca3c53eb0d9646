using System.Globalization;
using System.Windows.Data;
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;

namespace BribeRio.Installer.Views.Gemeinsam;

/// Wie eine SQL-Server-Instanz in einer Auswahl zu sehen ist.
///
/// <para>
/// Eine Instanz wird mit <see cref="SqlInstanceInfo.DisplayName">ihrem Anzeigenamen</see> gezeigt,
/// und der Eintrag zum Anlegen mit dem <see cref="MainViewModel.NewServerSentinel">Wächter</see> als solcher.
/// </para>
public sealed class SqlInstanzAnzeige : IMultiValueConverter
{
    /// <summary>
    /// The sentinel is matched by instance name, not by reference, so a copied sentinel still shows
    /// the create entry.
    /// </summary>
    public static string Text(object wert) => wert switch
    {
        SqlInstanceInfo info when info.InstanceName == MainViewModel.NewServerSentinel.InstanceName
            => InstallerSprache.Instanz.T("Start.Sql.Neu"),
        SqlInstanceInfo info => info.DisplayName,
        null => "",
        _ => wert.ToString() ?? "",
    };

    /// <summary>
    /// Only the first bound value is used; the others serve to re-run the converter, e.g. when the
    /// language changes.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => Text(values.Length != 0 ? values[0] : null);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
