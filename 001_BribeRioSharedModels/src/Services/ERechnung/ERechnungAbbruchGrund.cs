using System.Text;

namespace BribeRio.SharedModels.Services.ERechnung;

/// <summary>
/// Baut den lesbaren Grund für einen Abbruch der E-Rechnungs-Erzeugung zusammen.
/// In der mehrzeiligen Form steht jede Einzelheit in einer eigenen Zeile, in der
/// einzeiligen Form werden die Einzelheiten mit <c>|</c> verbunden.
/// </summary>
public static class ERechnungAbbruchGrund
{
    /// <summary>
    /// Höchstzahl gelisteter Einzelheiten je Abbruch. Weitere Einzelheiten
    /// werden nur gezählt.
    /// </summary>
    public const int MaxEinzelheiten = 5;

    /// <summary>
    /// Grund für einen Abbruch: die Ursache des Codes plus bis zu
    /// <see cref="MaxEinzelheiten"/> konkrete Einzelheiten, eigene Zeile je
    /// Punkt.
    /// </summary>
    public static string Baue(ERechnungAbbruchCode code, System.Collections.Generic.IEnumerable<string> einzelheiten)
    {
        return Baue(Ursache(code), einzelheiten);
    }

    public static string Baue(string ursache, System.Collections.Generic.IEnumerable<string> einzelheiten)
    {
        // A null cause becomes empty text, so the result then starts with a line break before the
        // first bullet.
        var sb = new StringBuilder(ursache ?? "");
        // Blank details are dropped and the rest trimmed before counting. The overflow count
        // therefore covers only real entries.
        var alle = Bereinige(einzelheiten);
        foreach (var punkt in alle.Take(MaxEinzelheiten))
        {
            sb.AppendLine();
            sb.Append("• ").Append(punkt);
        }

        // Example: 8 details list 5 and end with "… und 3 weitere Punkte.". With exactly 6
        // details, the singular wording is used.
        int rest = alle.Count - MaxEinzelheiten;
        if (rest > 0)
        {
            sb.AppendLine();
            sb.Append("… und ").Append(rest).Append(rest == 1 ? " weiterer Punkt." : " weitere Punkte.");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Wie <see cref="Baue(ERechnungAbbruchCode, System.Collections.Generic.IEnumerable{string})"/>, aber in einer Zeile (Status, Protokoll, Tests).
    /// </summary>
    public static string BaueEinzeilig(ERechnungAbbruchCode code, System.Collections.Generic.IEnumerable<string> einzelheiten)
    {
        return BaueEinzeilig(code, Ursache(code), einzelheiten);
    }

    public static string BaueEinzeilig(ERechnungAbbruchCode code, string ursache,
        System.Collections.Generic.IEnumerable<string> einzelheiten)
    {
        // The enum name comes first, as in "KeinKunde: Der Beleg hat keinen Kunden…".
        var sb = new StringBuilder(code.ToString()).Append(": ").Append(ursache ?? "");
        var alle = Bereinige(einzelheiten);
        foreach (var punkt in alle.Take(MaxEinzelheiten))
        {
            sb.Append(" | ").Append(punkt);
        }

        int rest = alle.Count - MaxEinzelheiten;
        if (rest > 0)
        {
            // Here the overflow is only "+N". For example, 7 details give five entries and " |
            // +2".
            sb.Append(" | +").Append(rest);
        }
        // Line breaks inside the cause or the details become spaces, so the result always stays on
        // one line.
        return sb.ToString().Replace("\r", " ").Replace("\n", " ");
    }

    /// <summary>
    /// A null sequence counts as no details.
    /// </summary>
    private static System.Collections.Generic.List<string> Bereinige(System.Collections.Generic.IEnumerable<string> einzelheiten)
        => (einzelheiten ?? System.Linq.Enumerable.Empty<string>())
           .Where(x => !string.IsNullOrWhiteSpace(x))
           .Select(x => x.Trim()).ToList();

    /// <summary>
    /// Codes without a case fall back to the generic text. Causes ending in a colon expect details
    /// to follow.
    /// </summary>
    private static string Ursache(ERechnungAbbruchCode code) => code switch
    {
        ERechnungAbbruchCode.BelegartNichtUnterstuetzt =>
            "Fuer diese Belegart wird keine E-Rechnung erzeugt "
            + "(nur Rechnung, Gutschrift, Storno, Rechnungskorrektur, Abschlags- und Schlussrechnung).",
        ERechnungAbbruchCode.KeineKopfdaten =>
            "Die Kopfdaten des Belegs (Rechnungsnummer, Datum, Steuersatz) konnten nicht gelesen werden.",
        ERechnungAbbruchCode.KeinKunde =>
            "Der Beleg hat keinen Kunden. Eine E-Rechnung braucht zwingend Name und Anschrift des Empfaengers (BT-44 ff.).",
        ERechnungAbbruchCode.VerkaeuferKontaktFehlt =>
            "Fuer die E-Rechnung fehlen Kontaktangaben der eigenen Firma (Einstellungen, Firma, Ansprechpartner):",
        ERechnungAbbruchCode.RechenwerkeUngueltig =>
            "Betraege und Steuerangaben des Belegs sind fuer eine E-Rechnung nicht schluessig:",
        ERechnungAbbruchCode.AufbauFehlgeschlagen =>
            "Die Rechnungsdaten liessen sich nicht in das E-Rechnungs-Format uebertragen:",
        ERechnungAbbruchCode.SpeichernFehlgeschlagen =>
            "Die XRechnung wurde beim Schreiben geprueft und abgelehnt:",
        _ => "Die E-Rechnung konnte nicht erzeugt werden."
    };
}
