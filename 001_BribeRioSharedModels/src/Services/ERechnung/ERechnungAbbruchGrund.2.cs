using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BribeRio.SharedModels.Services.ERechnung
{
    /// <summary>
    /// Die fachliche Begründung hinter einem Abbruchcode
    /// (<see cref="ERechnungAbbruchCode"/>), aufbereitet FÜR DEN MENSCHEN — nicht mehr nur ein
    /// Code, sondern Ursache plus die konkreten Einzelheiten aus der Prüfung.
    /// </summary>
    public static class ERechnungAbbruchGrund
    {
        /// <summary>Obergrenze der einzeln genannten Einzelheiten — nicht ins Endlose.</summary>
        public const int MaxEinzelheiten = 5;

        /// <summary>
        /// Der volle Begründungstext: Ursache plus je eine Zeile je Einzelheit (max. 5,
        /// darüber ein Sammelhinweis mit der Anzahl der übrigen Punkte).
        /// </summary>
        public static string Baue(ERechnungAbbruchCode code, IEnumerable<string> einzelheiten)
        {
            // The cause line always comes first; the details follow on their own lines, each
            // starting with a bullet.
            var text = new StringBuilder(Ursache(code));
            // The list is materialized once, so Count and Take see the same cleaned entries and
            // the enumerable is read only once.
            var liste = Bereinige(einzelheiten);

            foreach (var eintrag in liste.Take(MaxEinzelheiten))
            {
                text.AppendLine();
                text.Append("• ").Append(eintrag);
            }

            // Example: 8 details give 5 bullet lines plus "… und 3 weitere Punkte."; 6 details use
            // the singular form.
            var rest = liste.Count - MaxEinzelheiten;
            if (rest > 0)
            {
                text.AppendLine();
                text.Append("… und ").Append(rest).Append(rest == 1 ? " weiterer Punkt." : " weitere Punkte.");
            }

            return text.ToString();
        }

        /// <summary>
        /// Die Einzelheiten einzeilig (Protokolltext): Code und Ursache, dann " | "-getrennt die Liste.
        /// </summary>
        public static string BaueEinzeilig(ERechnungAbbruchCode code, IEnumerable<string> einzelheiten)
        {
            // The enum name is put in front so log lines can be filtered by code.
            var text = new StringBuilder(code.ToString()).Append(": ").Append(Ursache(code));
            var liste = Bereinige(einzelheiten);

            foreach (var eintrag in liste.Take(MaxEinzelheiten))
            {
                text.Append(" | ").Append(eintrag);
            }

            var rest = liste.Count - MaxEinzelheiten;
            if (rest > 0)
            {
                // The single-line form only gives the count of hidden details, e.g. "| +3", to
                // keep log lines short.
                text.Append(" | +").Append(rest);
            }

            // Line breaks are replaced after assembly, because both the cause and the details may
            // contain them. This keeps the log entry on one line.
            return text.ToString().Replace("\r", " ").Replace("\n", " ");
        }

        private static List<string> Bereinige(IEnumerable<string> einzelheiten)
        {
            // Blank and null entries are dropped before counting, so they neither use up one of
            // the five slots nor raise the "remaining" count.
            return (einzelheiten ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .ToList();
        }

        /// <summary>Eine allgemeine Ursache je Abbruchcode.</summary>
        private static string Ursache(ERechnungAbbruchCode code)
        {
            switch (code)
            {
                case ERechnungAbbruchCode.BelegartNichtUnterstuetzt:
                    return "Fuer diese Belegart wird keine E-Rechnung erzeugt (nur Rechnung, Gutschrift, Storno, " +
                           "Rechnungskorrektur und Proforma).";
                case ERechnungAbbruchCode.KeineKopfdaten:
                    return "Die Kopfdaten des Belegs (Rechnungsnummer, Datum, Steuersatz) konnten nicht gelesen werden.";
                case ERechnungAbbruchCode.KeinKunde:
                    return "Der Beleg hat keinen Kunden. Eine E-Rechnung braucht zwingend Name und Anschrift des " +
                           "Empfaengers (BT-44 ff.).";
                case ERechnungAbbruchCode.RechenwerkeUngueltig:
                    // Causes that end with a colon are meant to be followed by the detail lines.
                    // With no details, the text ends at the colon.
                    return "Betraege und Steuerangaben des Belegs sind fuer eine E-Rechnung nicht schluessig:";
                case ERechnungAbbruchCode.AufbauFehlgeschlagen:
                    return "Die Rechnungsdaten liessen sich nicht in das E-Rechnungs-Format uebertragen:";
                case ERechnungAbbruchCode.SpeichernFehlgeschlagen:
                    return "Die XRechnung wurde geprueft und abgelehnt — meist fehlen Stammdaten der eigenen Firma " +
                           "(z. B. Telefonnummer, BR-DE-6):";
                // Codes without a case of their own, including codes added later, fall back to a
                // generic cause instead of throwing an error.
                default:
                    return "Die E-Rechnung konnte nicht erzeugt werden.";
            }
        }
    }
}
