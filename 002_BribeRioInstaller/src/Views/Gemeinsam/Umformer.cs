using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using BribeRio.Database.Services;
using BribeRio.Installer.Localization;
using BribeRio.Installer.Models;
using BribeRio.Installer.Services;

namespace BribeRio.Installer.Views.Gemeinsam;

/// <summary>
/// Der Anzeigename einer gefundenen SQL-Server-Instanz. Der Platzhalter für
/// einen neuen Server erscheint in der eingestellten Sprache.
/// </summary>
public sealed class SqlInstanzAnzeige : IMultiValueConverter
{
    /// <summary>
    /// Der Anzeigename der Instanz, für den Platzhalter «Neue Serverinstanz»
    /// der übersetzte Text.
    /// </summary>
    public static string Text(object? wert) => wert switch
    {
        SqlInstanceInfo info when info.InstanceName == MainViewModel.NewServerSentinel.InstanceName
            => InstallerSprache.Instanz.T("Start.Sql.Neu"),

        SqlInstanceInfo info => info.DisplayName,

        null => "",
        _ => wert.ToString() ?? ""
    };

    /// <summary>
    /// Only the first value is read. Any further bound values only make the binding run again when
    /// they change.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => Text(values.Length > 0 ? values[0] : null);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Die Art der Anmeldung in der eingestellten Sprache. Unbekannte Werte
/// erscheinen unverändert.
/// </summary>
public sealed class AnmeldeartAnzeige : IMultiValueConverter
{
    /// <summary>
    /// Values that are not strings become null here, so they show as an empty text.
    /// </summary>
    public static string Text(object? wert) => (wert as string) switch
    {
        "SqlLogin"
            => InstallerSprache.Instanz.T("Start.Sql.Anmeldung.SqlLogin"),

        "Windows"
            => InstallerSprache.Instanz.T("Start.Sql.Anmeldung.Windows"),

        var alt => alt ?? ""
    };

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => Text(values.Length > 0 ? values[0] : null);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Zeigt, dass der Name der Datenbank für den SQL-Server nicht gültig ist.
/// Mit dem Parameter «Sichtbar» liefert er die Sichtbarkeit des Hinweises,
/// sonst «Fehler» oder nichts.
/// </summary>
public sealed class DatenbankNameFehler : IValueConverter
{
    /// <summary>
    /// Ein eingegebener Name, der nicht gültig ist. Ein leerer Name gilt hier
    /// nicht als Fehler.
    /// </summary>
    public static bool IstFehler(string? name)
        => !string.IsNullOrWhiteSpace(name) && !SqlServerConnectionService.IsValidDatabaseName(name);

    /// <summary>
    /// Values that are not strings count as no error.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        bool fehlt = IstFehler(value as string);
        // Only the exact string "Sichtbar" selects the visibility result.
        bool sichtbar = parameter is "Sichtbar";

        // Without that parameter the result is the string "Fehler" or null, for example as a style
        // or trigger value.
        return sichtbar ? (fehlt ? Visibility.Visible : Visibility.Collapsed) : (fehlt ? "Fehler" : null);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Die Formulierungen führen ihre Zugriffstasten mit dem Unterstrich im Text.
/// Für Namen in der Bedienhilfe wird er hier entfernt.
/// </summary>
public static class Zugriffstaste
{
    /// <summary>
    /// Der Text ohne Zugriffstasten-Unterstriche. «__» bleibt der eine
    /// Unterstrich.
    /// </summary>
    public static string Ohne(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        // Examples: "_Weiter" gives "Weiter", "A__B" gives "A_B", and a trailing single "_" is
        // dropped.
        var ergebnis = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '_')
            {
                if (i + 1 < text.Length && text[i + 1] == '_')
                {
                    // «__» ist der eine, wörtliche Unterstrich
                    ergebnis.Append('_');
                    // Skips the second underscore of the pair so it is not read again as an access
                    // key.
                    i++;
                }
                // Ein einzelner Unterstrich ist die Zugriffstaste - der ihm
                // folgende Buchstabe aber bleibt stehen
            }
            else
            {
                ergebnis.Append(text[i]);
            }
        }

        return ergebnis.ToString();
    }

    /// <summary>
    /// Die Taste der Zeichenkette in Kleinbuchstaben - <c>null</c>, wenn sie
    /// keine hat.
    /// </summary>
    public static string? Taste(string? text, CultureInfo? kultur = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Stops one character early, so a trailing underscore yields no key. Example: "S_peichern"
        // gives "p", "a__b" gives null.
        for (int i = 0; i < text.Length - 1; i++)
        {
            if (text[i] != '_')
            {
                continue;
            }

            if (text[i + 1] == '_')
            {
                i++;
                continue;
            }

            // Without a given culture the invariant culture is used, so the result does not depend
            // on the thread's culture.
            return text[i + 1].ToString().ToLower(kultur ?? CultureInfo.InvariantCulture);
        }

        return null;
    }
}

/// <summary>Entfernt die Zugriffstasten aus einer Formulierung.</summary>
public sealed class OhneZugriffstasteKonverter : IValueConverter
{
    /// <summary>
    /// Stateless, so one shared instance serves every binding.
    /// </summary>
    public static readonly OhneZugriffstasteKonverter Instanz = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Zugriffstaste.Ohne(value as string);

    /// <summary>
    /// The target value is never written back to the source.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Liefert die übersetzte Formulierung zu einem Schlüssel ohne Zugriffstasten,
/// gebunden an die eingestellte Sprache.
/// </summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class KnopfNameExtension : MarkupExtension
{
    public KnopfNameExtension()
    {
    }

    public KnopfNameExtension(string schluessel)
    {
        Schluessel = schluessel;
    }

    [ConstructorArgument("schluessel")]
    public string Schluessel { get; set; } = "";

    /// <summary>
    /// Binding to the indexer of the language object makes the text follow a language switch.
    /// ProvideValue returns the binding expression for the target property.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding("[" + Schluessel + "]")
        {
            Source = InstallerSprache.Instanz,
            Mode = BindingMode.OneWay,
            Converter = OhneZugriffstasteKonverter.Instanz
        }.ProvideValue(serviceProvider);
}
