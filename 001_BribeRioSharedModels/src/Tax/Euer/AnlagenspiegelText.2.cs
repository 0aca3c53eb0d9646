using System.Globalization;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Die Vorbehaltszeile des Anlagenspiegels und die Beschriftung seines
/// Ausfalls (UFE-11.5).
/// </summary>
public static class AnlagenspiegelText
{
    /// <summary>
    /// Für den Seitenkopf: der Spiegel ist keine amtliche Form, und das Blatt sagt
    /// das von sich aus.
    /// </summary>
    public const string Vorbehalt =
        "Interne Übersicht aus dem Anlagenregister — KEINE ausgefüllte Anlage AVEÜR. Für die "
        + "Anlage AVEÜR ist im Arbeitsbaum keine amtliche Fundstelle belegt; Zeilennummern und "
        + "amtliche Schlüssel stehen deshalb bewusst nicht dabei. Alle Werte sind aus dem "
        + "Anlagenregister gerechnet und nirgends gespeichert: Buchwert am Anfang + Zugänge − "
        + "Abgänge − Abschreibung = Buchwert am Ende. Der Veräußerungserlös eines Abgangs steht "
        + "nicht hier, sondern als Betriebseinnahme in der Hauptliste — der Spiegel ist eine "
        + "Bestandsrechnung.";

    /// <summary>
    /// Die Überschrift — aus dem Spiegel selbst, damit die Seite nie einen anderen
    /// Zeitraum nennt als das Jahr, dessen Zahlen sie trägt.
    /// </summary>
    public static string Ueberschrift(Anlagenspiegel spiegel) =>
        spiegel is null
            ? "Anlagenspiegel"
            : "Anlagenspiegel für das Wirtschaftsjahr " + spiegel.Wirtschaftsjahr.ToString(De)
              + " (" + spiegel.Von.ToString("dd.MM.yyyy", De) + " – "
              + spiegel.Bis.ToString("dd.MM.yyyy", De) + ")";

    /// <summary>
    /// Der Ausfall, als Blattzeile.
    ///
    /// <para>Ein Gut, das im Buch steht und hier fehlt, macht die Zusammenstellung
    /// zu niedrig — darum sagt es hier ein Satz. Mit der Bezeichnung, dem Datum und
    /// dem Grund, damit er sich abarbeiten lässt.</para>
    /// </summary>
    public static string Ausfallzeile(AnlagenspiegelAusfall ausfall)
    {
        // A null failure yields no line at all, so callers must skip null rather than print an
        // empty row.
        if (ausfall is null) return null;
        var sb = new System.Text.StringBuilder();
        // Blank or whitespace-only names fall back to a fixed label so the line still identifies a
        // row; real names are trimmed.
        sb.Append(string.IsNullOrWhiteSpace(ausfall.Bezeichnung)
            ? "Ohne Bezeichnung"
            : ausfall.Bezeichnung.Trim());
        // Date and amount use the German culture regardless of the thread culture, e.g. 1234.5
        // prints as "1.234,50 €".
        sb.Append(" (Anschaffung ").Append(ausfall.Anschaffungsdatum.ToString("dd.MM.yyyy", De))
          .Append(", ").Append(ausfall.Anschaffungskosten.ToString("N2", De)).Append(" €)")
          .Append(": keine Abschreibung gerechnet — ").Append(Begruendung(ausfall)).Append(". ")
          .Append("Die Zeile fehlt deshalb in den Summen dieses Spiegels; bitte im ")
          .Append("Anlagenregister prüfen.");
        return sb.ToString();
    }

    /// <summary>
    /// Every failure reason maps to one sentence; an unlisted or future value falls to the default
    /// text instead of throwing.
    /// </summary>
    private static string Begruendung(AnlagenspiegelAusfall ausfall) => ausfall.Grund switch
    {
        AnlagegutUmwandlungsGrund.KeinAnlagegut =>
            "die Registerzeile ist leer",
        AnlagegutUmwandlungsGrund.MethodeNichtRechenbar =>
            "das gewählte Abschreibungsverfahren kann dieses Programm noch nicht rechnen — es wird "
            + "ausdrücklich nicht ersatzweise linear geraten",
        AnlagegutUmwandlungsGrund.NutzungsdauerUnbrauchbar =>
            "die Nutzungsdauer fehlt oder ist unbrauchbar; ohne sie lässt sich der Betrag nicht verteilen",
        AnlagegutUmwandlungsGrund.BemessungsgrundlageUnbrauchbar =>
            "die Bemessungsgrundlage ist nach der Kürzung um den privaten Anteil nicht mehr positiv",
        AnlagegutUmwandlungsGrund.AbgangUnbrauchbar =>
            "die Abgangsangaben widersprechen sich — der Abgang liegt vor dem Abschreibungsbeginn, "
            + "oder es steht ein Erlös ohne Abgangsdatum da",
        AnlagegutUmwandlungsGrund.BetrieblicherAnteilUnbrauchbar =>
            "der betriebliche Anteil liegt außerhalb von 0 bis 100 Prozent",
        AnlagegutUmwandlungsGrund.GwgGrenzeNichtHinterlegt =>
            "zum Abschreibungsbeginn ist keine Betragsgrenze für geringwertige Wirtschaftsgüter "
            + "hinterlegt; ein Sofortabzug ohne bekannte Grenze wäre geraten",
        AnlagegutUmwandlungsGrund.GwgUeberDerGrenze =>
            "als geringwertiges Wirtschaftsgut erfasst, aber die Anschaffungskosten liegen über der "
            + "zum Abschreibungsbeginn geltenden Grenze",
        AnlagegutUmwandlungsGrund.GehoertInSammelposten =>
            "das Wirtschaftsgut gehört in einen Jahres-Sammelposten (§ 6 Abs. 2a EStG), für sein "
            + "Wirtschaftsjahr wurde aber keiner gebildet — die Wahl des Jahres ist widersprüchlich, das Gut liegt "
            + "außerhalb des Bandes, oder die Regel ist zum Abschreibungsbeginn nicht hinterlegt",
        _ => "der Grund ist nicht näher bestimmt; bitte melden",
    };

    /// <summary>
    /// Shared German culture for all number and date formatting in this class.
    /// </summary>
    private static readonly CultureInfo De = new("de-DE");
}
