namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Ob die Belege eines Quartals gegen das OSS-Verzeichnis geprüft werden konnten, und was dabei fehlte:
    /// sperrend sind OSS-Umsätze und Anzahlungen, die laut Steuerentscheidung erfasst sein müssten;
    /// nacherfassbar alles, was ein erneutes Auslösen der Erfassung schließt; der Rest ist von Hand zu klären.
    /// </summary>
    public sealed class OssVollstaendigkeit
    {
        private static readonly IReadOnlyList<OssFehlenderBeleg> Keine = Array.Empty<OssFehlenderBeleg>();

        public bool Geprueft { get; private init; }

        /// <summary>Warum nicht geprüft werden konnte; null nach einer Prüfung.</summary>
        public string? Fehler { get; private init; }

        public IReadOnlyList<OssFehlenderBeleg> Fehlend { get; private init; } = Keine;

        public IReadOnlyList<OssFehlenderBeleg> Sperrend { get; private init; } = Keine;

        public IReadOnlyList<OssFehlenderBeleg> Nacherfassbar { get; private init; } = Keine;

        public IReadOnlyList<OssFehlenderBeleg> ZuKlaeren { get; private init; } = Keine;

        public static OssVollstaendigkeit NichtGeprueft(string grund) => new() { Geprueft = false, Fehler = grund };

        public static OssVollstaendigkeit Vollstaendig(IEnumerable<OssFehlenderBeleg> fehlend)
        {
            var alle = (fehlend ?? Enumerable.Empty<OssFehlenderBeleg>()).Where(f => f != null).ToList();
            return new OssVollstaendigkeit
            {
                Geprueft = true,
                Fehlend = alle,
                Sperrend = alle.Where(f => string.Equals(f.Code, OssImportLuecke.CodeErfassungFehlt, StringComparison.Ordinal)
                                        || string.Equals(f.Code, OssImportLuecke.CodeAnzahlungFehlt, StringComparison.Ordinal)).ToList(),
                Nacherfassbar = alle.Where(OssImportLuecke.IstNacherfassbar).ToList(),
                ZuKlaeren = alle.Where(f => !OssImportLuecke.IstNacherfassbar(f)).ToList(),
            };
        }
    }
}
