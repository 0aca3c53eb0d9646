/*
 * Turns a step state into the localized label shown in the header bar. It looks up the text key
 * "Allgemein.Kopf.Status." plus the enum member name, so Fehler reads
 * Allgemein.Kopf.Status.Fehler.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Views.Kopf {
    /// <summary>Der Zustand eines Schritts in der Kopfleiste (Textschlüssel Allgemein.Kopf.Status.*).</summary>
    public enum SchrittZustand { Ausstehend, Laeuft, Fertig, Fehler, Uebersprungen }

    /// <summary>Status-Kennung an eine sichtbare Bezeichnung binden.</summary>
    public sealed class SchrittStatusKonverter : IMultiValueConverter {
        public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) {
            // Only the first bound value is read; an empty array or a value that is not a
            // SchrittZustand yields an empty string.
            if (values.Length == 0 || values[0] is not SchrittZustand zustand)
                return "";
            return InstallerSprache.Instanz.T("Allgemein.Kopf.Status." + zustand);
        }
        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
