using System;
using System.Collections.Generic;
using System.Text;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Erkennung des im Rechnungseditor verbindlich vorgegebenen Kulanzkürzels.
    /// </summary>
    /// <remarks>
    /// Die Erkennung ist tolerant: Randzeichen wie „// Kulanz //“, „_Kulanz_“ oder
    /// „* Kulanz *“ sowie Groß-/Kleinschreibung werden ignoriert.
    /// </remarks>
    public static class KulanzErkennung
    {
        /// <summary>Das Kernwort selbst, als Wert wie als Erkennungsbasis.</summary>
        public const string Kernwort = "kulanz";

        private const string Randzeichen = "_*#~=+-–—.,:;!?|/\\<>[]{}()\"'«»„“”‚‘’·•  ";

        /// <summary>
        /// Randzeichen, die für die vollverzichtende Auszeichnung bedeutungstragend
        /// sind. „/“ ist als Randzeichen eine bloße Trennform („Kulanz/16,79“) und
        /// trägt keine Auszeichnung.
        /// </summary>
        private const string Technikzeichen = "_*#~=";

        /// <summary>
        /// Liefert den Text ohne Randzeichen, kleingeschrieben und mit zusammengefasstem Leerraum.
        /// </summary>
        public static string Kern(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            string t = text.Trim();
            int anfang = 0;
            int ende = t.Length - 1;
            while (anfang <= ende && Randzeichen.IndexOf(t[anfang]) >= 0) anfang++;
            while (ende >= anfang && Randzeichen.IndexOf(t[ende]) >= 0) ende--;
            // Text made only of edge characters, such as "***", yields an empty string.
            if (ende < anfang) return string.Empty;
            var sb = new StringBuilder(ende - anfang + 1);
            bool letztesLeer = false;
            for (int i = anfang; i <= ende; i++)
            {
                char c = t[i];
                // Runs of inner whitespace collapse to a single space. Inner edge characters stay,
                // so "Ku-lanz" does not match.
                if (char.IsWhiteSpace(c))
                {
                    if (!letztesLeer) sb.Append(' ');
                    letztesLeer = true;
                }
                else
                {
                    sb.Append(char.ToLowerInvariant(c));
                    letztesLeer = false;
                }
            }
            return sb.ToString();
        }

        /// <summary>Reine wörtliche Erkennung des Kernworts ohne Randzeichen.</summary>
        public static bool IstKulanzMarker(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // A cheap substring check skips building the core for most labels.
            if (text.IndexOf(Kernwort, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return string.Equals(Kern(text), Kernwort, StringComparison.Ordinal);
        }

        /// <summary>
        /// Vollverzichtende Auszeichnung eines Kulanzmarkers. Zwei Formen:
        ///   • gleiche Technikzeichen an beiden Kanten – „_Kulanz_“, „*Kulanz*“, „=Kulanz=“.
        ///   • Klammerpaare – „[Kulanz]“, „&lt;Kulanz&gt;“, „{Kulanz}“.
        /// </summary>
        public static bool IstVollverzichtMarker(string text)
        {
            if (!IstKulanzMarker(text)) return false;
            string t = (text ?? string.Empty).Trim();
            // Requires at least one character on each side of the word: 6 + 2 = 8.
            if (t.Length < Kernwort.Length + 2) return false;
            char erste = t[0];
            char letzte = t[t.Length - 1];
            // Both edges must carry the same technical character. "/Kulanz/" is a marker but not a
            // full waiver, because "/" is not one of them.
            if (erste == letzte && Technikzeichen.IndexOf(erste) >= 0) return true;

            // Only the outermost characters count. "[ Kulanz ]" qualifies, while "[Kulanz)" and
            // "]Kulanz[" do not.
            foreach (var (oeffnend, schliessend) in Klammerpaare)
                if (erste == oeffnend && letzte == schliessend) return true;
            return false;
        }

        /// <summary>Klammerpaare, die als vollverzichtende Einfassung gewertet werden.</summary>
        private static readonly (char Oeffnend, char Schliessend)[] Klammerpaare =
        {
            ('[', ']'), ('<', '>'), ('{', '}'),
        };

        /// <summary>Prüft alle Positionen in einem Durchgang auf Kulanzmarker.</summary>
        public static KulanzBefund Pruefe(IEnumerable<DokumentPositionSnapshot> positionen)
        {
            // Null input yields a finding with both flags false.
            if (positionen == null) return default;
            bool rahmen = false;
            foreach (DokumentPositionSnapshot p in positionen)
            {
                if (p == null) continue;
                // The label is read from Bezeichnung, and CustomLabel is used only when
                // Bezeichnung is blank.
                string text = string.IsNullOrWhiteSpace(p.Bezeichnung) ? p.CustomLabel : p.Bezeichnung;
                if (!IstKulanzMarker(text)) continue;
                rahmen = true;
                // The first full-waiver marker ends the scan. Plain markers only set the flag and
                // scanning continues.
                if (IstVollverzichtMarker(text)) return new KulanzBefund(true, true);
            }
            return new KulanzBefund(rahmen, false);
        }
    }

    public readonly struct KulanzBefund
    {
        public KulanzBefund(bool hatMarker, bool istVollverzicht)
        {
            HatMarker = hatMarker;
            IstVollverzicht = istVollverzicht;
        }

        public bool HatMarker { get; }
        public bool IstVollverzicht { get; }
    }
}
