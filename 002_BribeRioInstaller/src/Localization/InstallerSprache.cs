using System.ComponentModel;
using System.Globalization;

namespace BribeRio.Installer.Localization;

/// <summary>
/// Die Texte des Installers in der gewählten Sprache (de, en, ru). Die Texte stehen in <see cref="InstallerTexte"/>.
/// Ein unbekannter Schlüssel ergibt „‹Schlüssel›“. XAML bindet über den Indexer:
/// <c>{Binding [Schluessel], Source={x:Static loc:InstallerSprache.Instanz}}</c>.
/// </summary>
public sealed class InstallerSprache : INotifyPropertyChanged
{
    public static InstallerSprache Instanz { get; } = new();

    private static readonly string[] Sprachen = ["de", "en", "ru"];
    private string _sprache = "de";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>"de", "en" oder "ru"; jeder andere Wert gilt als "de".</summary>
    public string Sprache
    {
        get => _sprache;
        set
        {
            var neu = Sprachen.Contains(value) ? value : "de";
            if (neu == _sprache) return;
            _sprache = neu;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Sprache)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Kultur)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    public CultureInfo Kultur => CultureInfo.GetCultureInfo(_sprache);

    public string this[string key] => T(key);

    public string T(string key)
    {
        if (key is not null && InstallerTexte.Tabelle.TryGetValue(key, out var texte))
        {
            var i = Array.IndexOf(Sprachen, _sprache);
            return string.IsNullOrEmpty(texte[i]) ? texte[0] : texte[i];
        }
        return "‹" + key + "›";
    }

    public string F(string key, params object?[]? args)
    {
        var muster = T(key);
        if (args is null || args.Length == 0) return muster;
        try { return string.Format(Kultur, muster, args); }
        catch (FormatException) { return muster; }
    }
}
