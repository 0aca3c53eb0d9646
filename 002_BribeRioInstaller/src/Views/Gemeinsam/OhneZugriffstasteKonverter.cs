/*
 * Binding converter that passes a display text through Zugriffstaste.Ohne, so single underscores
 * are dropped and double ones become one.
 */
using System.Windows.Data;

namespace BribeRio.Installer.Views.Gemeinsam;

/// Nimmt einem Anzeigenamen die Tastaturbezeichnung.
public sealed class OhneZugriffstasteKonverter : IValueConverter
{
    public static readonly OhneZugriffstasteKonverter Instanz = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => Zugriffstaste.Ohne(value as string);

    /// <summary>
    /// One-way only: a value written back is ignored.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}
