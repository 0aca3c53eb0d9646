using System.Globalization;
using System.Windows.Data;
using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Views.Gemeinsam;

/// Wie die Anmeldung einer SQL-Server-Instanz bezeichnet wird.
/// <para>
/// Die Anmeldung wird intern als Wert gehalten (<c>Windows</c>, <c>SqlLogin</c>), gezeigt wird sie als
/// Anzeigetext der geladenen Sprache; unbekannte Werte erscheinen unverändert.
/// </para>
public sealed class AnmeldeartAnzeige : IMultiValueConverter
{
    /// <summary>
    /// Anything that is not a string, including null, shows as an empty string.
    /// </summary>
    public static string Text(object wert)
    {
        var art = wert as string;
        return art switch
        {
            "SqlLogin" => InstallerSprache.Instanz.T("Start.Sql.Anmeldung.SqlLogin"),
            "Windows" => InstallerSprache.Instanz.T("Start.Sql.Anmeldung.Windows"),
            _ => art ?? "",
        };
    }

    /// <summary>
    /// Only the first value is shown; any further bound values just trigger a refresh.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => Text(values.Length != 0 ? values[0] : null);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
