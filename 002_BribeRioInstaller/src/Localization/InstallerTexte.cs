namespace BribeRio.Installer.Localization;

/// <summary>Die Texte des Installers: je Zeile „Schlüssel | Deutsch | English | Русский“. {0}, {1} … sind Platzhalter.</summary>
internal static class InstallerTexte
{
    internal static readonly Dictionary<string, string[]> Tabelle = Lesen(Zeilen);

    private static Dictionary<string, string[]> Lesen(string zeilen)
    {
        var tabelle = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var zeile in zeilen.Split('\n'))
        {
            var teile = zeile.Split('|');
            if (teile.Length < 4 || zeile.TrimStart().StartsWith('#')) continue;
            tabelle[teile[0].Trim()] = [teile[1].Trim(), teile[2].Trim(), teile[3].Trim()];
        }
        return tabelle;
    }

    private const string Zeilen = """
Dialog.Knopf.Ok | OK | OK | ОК
""";
}
