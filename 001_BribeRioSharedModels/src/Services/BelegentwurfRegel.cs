using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.EnumExtensions;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Die eine Regel fürs Speichern, wann die Nr. fällt.
    ///
    /// Ist der Beleg ein Entwurf (Status "Entwurf" und noch ohne Nr.), wird beim
    /// Speichern nicht gezählt.
    ///
    /// Art und Status (dokument_status) sind Freitext. Darum passt ein Typ, wenn
    /// er nach Normalisierung (Trim, Kleinschreibung, Umlaute ausgeschrieben,
    /// ohne Leerzeichen, Binde- und Unterstriche) der Beschreibung oder dem Namen
    /// einer Belegart entspricht, und ein Status, wenn er nach Trim +
    /// OrdinalIgnoreCase Entwurf ist.
    /// </summary>
    public static class BelegentwurfRegel
    {
        /// <summary>Der Status, der einen Entwurf kennzeichnet.</summary>
        public const string Status = "Entwurf";

        /// <summary>
        /// Wert der nr-Spalte für einen Beleg ohne Nummer. Die Spalte ist int,
        /// nicht int?, darum steht 0 für „keine Nummer“.
        /// </summary>
        public const int OhneNummer = 0;

        /// <summary>
        /// Die Belegarten, die überhaupt als Entwurf entstehen können. Andere
        /// Arten zählen bei jedem Speichern wie bisher.
        /// </summary>
        public static IReadOnlyList<DokumentArt> Belegarten { get; } = new[]
        {
            DokumentArt.Rechnung,
            DokumentArt.Angebot,
            DokumentArt.Auftrag,
            DokumentArt.Auftragsbestaetigung,
            DokumentArt.Lieferschein,
            DokumentArt.ProformaRechnung,
            DokumentArt.Bestellung,
            DokumentArt.Schreiben,
            DokumentArt.Handelsrechnung,
            DokumentArt.Packliste,
            DokumentArt.Empfangsbestatiegung,
            DokumentArt.Ankaufsformular,
        };

        /// <summary>
        /// Maps each normalized type key to its document kind, built once from each kind's
        /// description and its enum name. GroupBy keeps the first kind in Belegarten order when two
        /// entries share a key. This way ToDictionary never throws on a duplicate, even when a
        /// kind's description and name normalize to the same key. Ordinal comparison suffices
        /// because Schluessel already lowercases.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, DokumentArt> NachTyp =
            Belegarten
                .SelectMany(art => new[]
                {
                    (Schluessel: Schluessel(art.GetDescription()), Art: art),
                    (Schluessel: Schluessel(art.ToString()), Art: art),
                })
                .GroupBy(pair => pair.Schluessel)
                .ToDictionary(g => g.Key, g => g.First().Art, StringComparer.Ordinal);

        /// <summary>
        /// Ist die Belegart eine, die überhaupt als Entwurf entstehen kann.
        /// </summary>
        public static bool IstEntwurfsBelegart(DokumentArt art) => Belegarten.Contains(art);

        /// <summary>
        /// Die Belegart der Entwurfsregel zu einem Typ, oder null wenn es keine
        /// Belegart ist.
        /// </summary>
        public static DokumentArt? Belegart(string? dokumentTyp)
            => NachTyp.TryGetValue(Schluessel(dokumentTyp), out var art) ? art : null;

        /// <summary>
        /// Ist der Beleg ein Entwurf und darf beim Speichern noch ohne Nr. bleiben.
        /// </summary>
        public static bool Ist(Dokument? dokument)
            => dokument != null && Ist(dokument.DokumentTyp, dokument.DokumentStatus, dokument.Nr);

        /// <summary>
        /// Prüft Typ, Status und Nr.: noch ohne Nr., Status Entwurf und eine
        /// Belegart, die als Entwurf entstehen kann.
        /// </summary>
        public static bool Ist(string? dokumentTyp, string? dokumentStatus, int nr)
            => nr <= 0
                && string.Equals(dokumentStatus?.Trim(), Status, StringComparison.OrdinalIgnoreCase)
                && Belegart(dokumentTyp).HasValue;

        /// <summary>
        /// Ob der Beleg als Gutschrift geführt wird: sein Typ ist die Gutschrift, in Beschreibung
        /// oder Namen und in jeder Schreibweise, die <see cref="Schluessel"/> gleich macht.
        /// </summary>
        public static bool IstGutschrift(Dokument? dokument)
            => dokument != null
               && (Schluessel(dokument.DokumentTyp) == Schluessel(DokumentArt.Gutschrift.GetDescription())
                   || Schluessel(dokument.DokumentTyp) == Schluessel(nameof(DokumentArt.Gutschrift)));

        /// <summary>
        /// Builds both the table keys and the lookup keys, so any change here changes which stored
        /// free-text types count. Example: " Auftrags-Bestätigung " becomes "auftragsbestaetigung".
        /// Lowercasing runs before the umlaut replacement, so "Ä" also becomes "ae". Null is
        /// treated like an empty string.
        /// </summary>
        private static string Schluessel(string? typ)
            => (typ ?? string.Empty).Trim().ToLowerInvariant()
                .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
                .Replace(" ", "").Replace("-", "").Replace("_", "");
    }
}
