using System;
using System.ComponentModel;
using System.Reflection;

namespace BribeRio.SharedModels.Einkauf
{

    /// <summary>
    /// Gleiche Antwort überall, wo der Verwendungszweck angezeigt wird.
    /// </summary>
    public static class VerwendungszweckAnzeige
    {
        /// <summary>Ab dieser Länge wird die Bemerkung in der Anzeige gekürzt.</summary>
        public const int MaxBemerkung = 40;

        private const string Auslassung = " …";

        /// <summary>Die Art der Referenz, die zum Zweck gehört.</summary>
        public static VerwendungszweckReferenzArt ReferenzArtVon(EinkaufVerwendungszweck zweck) => zweck switch
        {
            EinkaufVerwendungszweck.ZuHaendenMitarbeiter => VerwendungszweckReferenzArt.Mitarbeiter,
            EinkaufVerwendungszweck.DirektAuftrag => VerwendungszweckReferenzArt.Reparatur,
            _ => VerwendungszweckReferenzArt.Keine,
        };

        /// <summary>Klartext aus dem DescriptionAttribute, sonst der Name des Werts.</summary>
        public static string Beschriftung(EinkaufVerwendungszweck zweck)
            => typeof(EinkaufVerwendungszweck).GetField(zweck.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description
               ?? zweck.ToString();

        /// <summary>
        /// Kurzform für Zeilenanzeigen; unbekannte Werte fallen auf <see cref="Beschriftung"/> zurück.
        /// </summary>
        public static string Kurzform(EinkaufVerwendungszweck zweck) => zweck switch
        {
            EinkaufVerwendungszweck.Unbestimmt => "—",
            EinkaufVerwendungszweck.Einlagern => "Einlagern",
            EinkaufVerwendungszweck.Ersatzteilbestand => "Ersatzteil",
            EinkaufVerwendungszweck.Eigenbedarf => "Eigenbedarf",
            EinkaufVerwendungszweck.ZuHaendenMitarbeiter => "z.Hd.",
            EinkaufVerwendungszweck.DirektAuftrag => "Laufkarte",
            EinkaufVerwendungszweck.Sonstiges => "Sonstiges",
            _ => Beschriftung(zweck),
        };

        /// <summary>
        /// Die eine Anzeigezeile: Kurzform ohne Auslassungszeichen, dahinter die Referenz oder, ohne Referenz, die
        /// gekürzte Bemerkung.
        /// </summary>
        public static string Formatiere(EinkaufVerwendungszweck zweck, string? referenzName, string? bemerkung)
        {
            // Unbestimmt returns before the reference and remark are read, so both are ignored.
            if (zweck == EinkaufVerwendungszweck.Unbestimmt)
                return "—";

            string kurz = Kurzform(zweck);
            // Of the forms in Kurzform, only text that falls back to Beschriftung can end in the
            // ellipsis.
            if (kurz.EndsWith(Auslassung, StringComparison.Ordinal))
                kurz = kurz[..^Auslassung.Length];
            string referenz = (referenzName ?? "").Trim();
            // A reference takes the place of the remark entirely.
            if (referenz.Length > 0)
                return $"{kurz} {referenz}";

            string notiz = (bemerkung ?? "").Trim();
            if (notiz.Length == 0)
                return kurz;
            // A remark of exactly 40 characters stays whole. A longer one is cut to 39 characters
            // plus "…", so the shown text stays at 40. The 39 is tied to MaxBemerkung.
            if (notiz.Length > MaxBemerkung)
                notiz = notiz[..39] + "…";
            return $"{kurz} · {notiz}";
        }
    }
}
