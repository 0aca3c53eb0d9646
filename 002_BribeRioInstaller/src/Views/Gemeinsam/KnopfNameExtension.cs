using System.Windows.Data;
using System.Windows.Markup;
using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Views.Gemeinsam;

/// Name eines Knopfes — ohne Tastaturbezeichnung.
///
/// <para>
/// Bindet den Sprachschlüssel an <see cref="InstallerSprache" /> und entfernt mit
/// <see cref="OhneZugriffstasteKonverter" /> die Zugriffstaste, sodass der Name der Sprache folgt.
/// </para>
[MarkupExtensionReturnType(typeof(object))]
public sealed class KnopfNameExtension : MarkupExtension
{
    public KnopfNameExtension()
    {
    }

    /// <summary>
    /// Allows the short form {gemeinsam:KnopfName Lauf.Protokoll.Neu}.
    /// </summary>
    public KnopfNameExtension(string schluessel)
    {
        Schluessel = schluessel;
    }

    /// <summary>
    /// Lets XAML writers put the key back as the constructor argument.
    /// </summary>
    [ConstructorArgument("schluessel")]
    public string Schluessel { get; set; } = "";

    /// <summary>
    /// Returns the binding's own value, not the Binding object, so it works on any target property.
    /// Example: key "Lauf.Protokoll.Neu" binds to the path "[Lauf.Protokoll.Neu]".
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding("[" + Schluessel + "]")
        {
            Source = InstallerSprache.Instanz,
            Mode = BindingMode.OneWay,
            Converter = OhneZugriffstasteKonverter.Instanz,
        }.ProvideValue(serviceProvider);
}
