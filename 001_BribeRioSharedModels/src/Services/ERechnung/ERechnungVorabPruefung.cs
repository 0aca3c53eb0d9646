using System.Text;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services.ERechnung;

/// <summary>
/// Bereitet Abbruchgründe und Einzelfehler der XRechnung-Prüfung zur Anzeige auf.
/// </summary>
public static class ERechnungVorabPruefung
{
    /// <summary>Höchstzahl gelisteter Fehler; die weiteren werden nur gezählt.</summary>
    public const int MaxFehlerImText = 5;

    /// <summary>
    /// Belegarten, die als E-Rechnung geprüft werden können.
    /// </summary>
    public static bool IstPruefbar(DokumentArt art) => art switch
    {
        DokumentArt.Rechnung or DokumentArt.Gutschrift or DokumentArt.Stornorechnung
            or DokumentArt.Rechnungskorrektur or DokumentArt.Abschlagsrechnung
            or DokumentArt.Schlussrechnung => true,
        _ => false,
    };

    /// <summary>
    /// Zerlegt einen mehrzeiligen Abbruchgrund in Meldungen. Zeilen mit ‚•‘
    /// werden zu Fehlern, eine Regelkennung in eckigen Klammern wird abgetrennt;
    /// die übrigen Zeilen bilden zusammen die Ursache.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ValidationMessage> MeldungenAusAbbruch(string grund)
    {
        var meldungen = new System.Collections.Generic.List<ValidationMessage>();
        if (string.IsNullOrWhiteSpace(grund))
        {
            return meldungen;
        }

        var ursache = new StringBuilder();
        // Windows line endings are normalised before splitting. Trimming each line also drops a
        // stray carriage return.
        foreach (var roh in grund.Replace("\r\n", "\n").Split('\n'))
        {
            var zeile = roh.Trim();
            if (zeile.Length == 0)
            {
                continue;
            }

            // Zeilen ohne Aufzählungszeichen gehören zur Ursache.
            if (!zeile.StartsWith("•", StringComparison.Ordinal))
            {
                // The overflow line "… und N weitere …" has no bullet, so it is appended to the
                // cause text.
                if (ursache.Length > 0)
                {
                    ursache.Append(' ');
                }
                ursache.Append(zeile);
                continue;
            }

            // Removes the bullet written by the "• " lines of ERechnungAbbruchGrund.Baue and
            // BaueErgebnisText.
            var inhalt = zeile.Substring(1).Trim();
            var regel = "";
            if (inhalt.StartsWith("[", StringComparison.Ordinal))
            {
                int ende = inhalt.IndexOf(']');
                // At least one character must sit between the brackets. "[]" or an unclosed "["
                // leaves the text unchanged with an empty rule. Example: "• [BR-DE-5] Kontakt
                // fehlt" gives rule "BR-DE-5" and text "Kontakt fehlt".
                if (ende > 1)
                {
                    regel = inhalt.Substring(1, ende - 1).Trim();
                    inhalt = inhalt.Substring(ende + 1).Trim();
                }
            }
            meldungen.Add(new ValidationMessage { Severity = Severity.Error, RuleId = regel, Text = inhalt });
        }

        // The combined cause goes first as an Information entry, followed by the Error entries in
        // line order.
        if (ursache.Length > 0)
        {
            meldungen.Insert(0, new ValidationMessage { Severity = Severity.Information, Text = ursache.ToString() });
        }
        return meldungen;
    }

    /// <summary>
    /// Zusammenfassung des Prüfergebnisses; bei ungültiger E-Rechnung folgen
    /// bis zu <see cref="MaxFehlerImText"/> Fehler, je Fehler eine Zeile.
    /// </summary>
    public static string BaueErgebnisText(XRechnungValidationResult result)
    {
        if (result == null)
        {
            return "";
        }
        if (result.IsValid)
        {
            return "Gültige E-Rechnung — " + result.Summary;
        }

        var sb = new StringBuilder();
        sb.Append("Ungültige E-Rechnung — ").Append(result.Summary);

        // Only errors are listed; warnings, information entries and null entries are skipped. Null
        // Messages counts as empty.
        var fehler = (result.Messages ?? System.Linq.Enumerable.Empty<ValidationMessage>())
            .Where(m => m != null && m.Severity == Severity.Error).ToList();
        foreach (var f in fehler.Take(MaxFehlerImText))
        {
            sb.AppendLine();
            sb.Append("• ");
            if (!string.IsNullOrWhiteSpace(f.RuleId))
            {
                // The bracketed rule is the form MeldungenAusAbbruch splits off again.
                sb.Append('[').Append(f.RuleId).Append("] ");
            }
            sb.Append(f.Text);
        }
        if (fehler.Count > MaxFehlerImText)
        {
            sb.AppendLine();
            // Example: 7 errors list 5 and end with "… und 2 weitere Fehler.".
            sb.Append("… und ").Append(fehler.Count - MaxFehlerImText).Append(" weitere Fehler.");
        }
        return sb.ToString();
    }
}
