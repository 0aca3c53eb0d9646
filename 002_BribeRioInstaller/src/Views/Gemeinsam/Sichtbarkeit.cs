/*
 * Two one-way WPF value converters turn bound values into Visibility for bindings; ConvertBack
 * throws NotSupportedException in both.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BribeRio.Installer.Views.Gemeinsam;

/// <summary>false ⇒ sichtbar, true ⇒ eingeklappt.</summary>
public sealed class NichtZuSichtbarKonverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true collapses; false, null or any non-bool value stays visible.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Sichtbar, wenn der Wert (z. B. die Phase) einer der Namen im Parameter ist (durch Leerzeichen getrennt).</summary>
public sealed class PhaseZuSichtbarKonverter : IValueConverter
{
    /// <summary>
    /// The value's ToString text must exactly match one space-separated name, with case counted:
    /// parameter "Laden Pruefen" shows for GuardPhase.Pruefen, while a null value or null parameter
    /// collapses.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => (parameter as string ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(value?.ToString())
            ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
