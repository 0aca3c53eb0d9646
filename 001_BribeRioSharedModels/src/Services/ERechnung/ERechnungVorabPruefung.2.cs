using System.Linq;
using System.Text;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services.ERechnung
{
    /// <summary>
    /// Darstellungslogik der Vorab-XRechnung-Prüfung: welche Belegarten prüfbar sind und wie das
    /// Prüfergebnis als lesbarer Text aussieht. Reine, seiteneffektfreie Logik (testbar).
    /// </summary>
    public static class ERechnungVorabPruefung
    {
        /// <summary>Höchstzahl der im Text einzeln aufgeführten Fehler.</summary>
        public const int MaxFehlerImText = 5;

        /// <summary>Nur Rechnungsbelege sind prüfbar; andere Belegarten nicht.</summary>
        public static bool IstPruefbar(DokumentArt art) => art is DokumentArt.Rechnung
            or DokumentArt.Gutschrift
            or DokumentArt.Stornorechnung
            or DokumentArt.ProformaRechnung
            or DokumentArt.Rechnungskorrektur;

        /// <summary>Vollständiger Prüftext (gültig/ungültig + erste Fehlerzeilen).</summary>
        public static string BaueErgebnisText(XRechnungValidationResult? result)
        {
            // No result yields an empty text rather than a verdict.
            if (result is null)
            {
                return "";
            }

            if (result.IsValid)
            {
                return "Gültige E-Rechnung — " + result.Summary;
            }

            var text = new StringBuilder();
            text.Append("Ungültige E-Rechnung — ").Append(result.Summary);
            // A null message list and null entries are tolerated. Warnings and information never
            // appear in the list.
            var fehler = (result.Messages ?? System.Linq.Enumerable.Empty<ValidationMessage>())
                .Where(m => m is not null && m.Severity == Severity.Error).ToList();
            // Each error gets its own line, and the rule id is prefixed in brackets only when
            // present.
            foreach (var m in fehler.Take(MaxFehlerImText))
            {
                text.AppendLine();
                text.Append("• ");
                if (!string.IsNullOrWhiteSpace(m.RuleId))
                {
                    text.Append('[').Append(m.RuleId).Append("] ");
                }

                text.Append(m.Text);
            }

            // Example: 8 errors give 5 bullet lines plus "… und 3 weitere Fehler."
            if (fehler.Count > MaxFehlerImText)
            {
                text.AppendLine();
                text.Append("… und ").Append(fehler.Count - MaxFehlerImText).Append(" weitere Fehler.");
            }

            return text.ToString();
        }
    }
}
