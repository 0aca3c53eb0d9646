using System.Globalization;
using System.Windows;
using System.Windows.Data;
using BribeRio.Database.Services;

namespace BribeRio.Installer.Views.Gemeinsam;

/// Prüft, ob ein Datenbankname zulässig ist — solange er noch bearbeitet wird.
///
/// <para>
/// Geprüft wird mit <c>SqlServerConnectionService.IsValidDatabaseName</c>; ein leeres Feld gilt nicht als Fehler.
/// Mit dem Parameter <c>Sichtbar</c> liefert der Konverter eine <see cref="Visibility" />, sonst bei einem
/// Fehler den Text <c>Fehler</c> und andernfalls <c>null</c>.
/// </para>
public sealed class DatenbankNameFehler : IValueConverter
{
    /// <summary>
    /// Empty or whitespace-only names are not errors, so a field being typed into is not flagged
    /// before it has content.
    /// </summary>
    public static bool IstFehler(string name)
        => !string.IsNullOrWhiteSpace(name) && !SqlServerConnectionService.IsValidDatabaseName(name);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var fehler = IstFehler(value as string);
        // The parameter is compared exactly; any other value, including none, gives the text
        // result.
        if (parameter as string == "Sichtbar")
        {
            return fehler ? Visibility.Visible : Visibility.Collapsed;
        }

        // null rather than an empty string, so a binding that shows or styles on a non-null value
        // stays inactive without an error.
        return fehler ? "Fehler" : null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
