/*
 * A one-way converter that shows a value through ToString, so an enum appears as its member name.
 * Null stays null, and writing back is ignored.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BribeRio.Installer.Views.Kopf {
    /// <summary>Innerer Enum-Wert an seine sichtbare Bezeichnung binden.</summary>
    public sealed class ZuTextKonverter : IValueConverter {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value?.ToString();
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
