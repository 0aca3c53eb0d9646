/*
 * Builds the German display texts of the asset schedule: a fixed disclaimer, a heading with the
 * year and its date range, and one line for each asset that could not be computed. Ausfallzeile
 * names the asset, its acquisition date and cost, and takes the reason from Begruendung.
 * Begruendung maps each AnlagegutUmwandlungsGrund to a sentence. All dates and amounts are
 * formatted with the de-DE culture held in De, so the output does not depend on the machine's
 * culture.
 */
using System.Globalization;
using System.Text;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Überschrift, Vorbehalt und Ausfallzeilen der Anlagenspiegel-Anlage. Keine
/// Zeilennummern und keine amtlichen Schlüssel: siehe <see cref="Anlagenspiegel"/>.
/// </summary>
public static class AnlagenspiegelText
{
    /// <summary>
    /// Vorbehalt der Anlage AVEÜR. Nennt den fehlenden amtlichen Nachweis und
    /// macht den Spiegel zur internen Übersicht — niemand übernimmt ihn stillschweigend
    /// als eingereichte Zeilen- und Zellen-Zuordnung.
    /// </summary>
    public const string Vorbehalt =
        "Interne Übersicht aus dem Anlagenregister — KEINE ausgefüllte Anlage AVEÜR. "
        + "Für die Anlage AVEÜR ist im Arbeitsbaum keine amtliche Fundstelle belegt; "
        + "Zeilennummern und amtliche Schlüssel stehen deshalb bewusst nicht dabei. "
        + "Alle Werte sind aus dem Anlagenregister gerechnet und nirgends gespeichert: "
        + "Buchwert am Anfang + Zugänge − Abgänge − Abschreibung = Buchwert am Ende. "
        + "Der Veräußerungserlös eines Abgangs steht nicht hier, sondern als Betriebseinnahme in der "
        + "Hauptliste — der Spiegel ist eine Bestandsrechnung.";

    /// <summary>
    /// A null schedule gives only the bare title. For example, year 2024 running from 2024-07-01 to
    /// 2025-06-30 gives "Anlagenspiegel für das Wirtschaftsjahr 2024 (01.07.2024 – 30.06.2025)".
    /// </summary>
    public static string Ueberschrift(Anlagenspiegel spiegel)
        => spiegel is null
            ? "Anlagenspiegel"
            : "Anlagenspiegel für das Wirtschaftsjahr " + spiegel.Wirtschaftsjahr.ToString(De)
              + " (" + spiegel.Von.ToString("dd.MM.yyyy", De) + " – "
              + spiegel.Bis.ToString("dd.MM.yyyy", De) + ")";

    /// <summary>
    /// A null entry yields null rather than an empty line.
    /// </summary>
    public static string? Ausfallzeile(AnlagenspiegelAusfall ausfall)
    {
        if (ausfall is null)
        {
            return null;
        }

        StringBuilder zeile = new();
        // A blank name is replaced by a fixed placeholder, and any other name is trimmed.
        zeile.Append(string.IsNullOrWhiteSpace(ausfall.Bezeichnung) ? "Ohne Bezeichnung" : ausfall.Bezeichnung.Trim());
        // With N2 in de-DE, a cost of 1234.5 appears as "1.234,50". The line goes on to say that
        // the asset is missing from the schedule totals.
        zeile.Append(" (Anschaffung ").Append(ausfall.Anschaffungsdatum.ToString("dd.MM.yyyy", De))
            .Append(", ").Append(ausfall.Anschaffungskosten.ToString("N2", De)).Append(" €): ")
            .Append("keine Abschreibung gerechnet — ")
            .Append(Begruendung(ausfall))
            .Append(". Die Zeile fehlt deshalb in den Summen dieses Spiegels; bitte im ")
            .Append("Anlagenregister prüfen.");
        return zeile.ToString();
    }

    /// <summary>
    /// Each reason maps to one sentence. The default arm covers any enum value without its own case
    /// and asks the user to report it.
    /// </summary>
    private static string Begruendung(AnlagenspiegelAusfall ausfall)
        => ausfall.Grund switch
        {
            AnlagegutUmwandlungsGrund.KeinAnlagegut => "die Registerzeile ist leer",
            AnlagegutUmwandlungsGrund.MethodeNichtRechenbar =>
                "das gewählte Abschreibungsverfahren kann dieses Programm noch nicht rechnen — "
                + "es wird ausdrücklich nicht ersatzweise linear geraten",
            AnlagegutUmwandlungsGrund.NutzungsdauerUnbrauchbar =>
                "die Nutzungsdauer fehlt oder ist unbrauchbar; ohne sie lässt sich der Betrag nicht verteilen",
            AnlagegutUmwandlungsGrund.BemessungsgrundlageUnbrauchbar =>
                "die Bemessungsgrundlage ist nach der Kürzung um den privaten Anteil nicht mehr positiv",
            AnlagegutUmwandlungsGrund.AbgangUnbrauchbar =>
                "die Abgangsangaben widersprechen sich — der Abgang liegt vor dem Abschreibungsbeginn, "
                + "oder es steht ein Erlös ohne Abgangsdatum da",
            AnlagegutUmwandlungsGrund.SteuerdatenUnbrauchbar =>
                "die dokumentierte Betriebsvermögens-/Umsatzsteuerzuordnung ist unvollständig oder ungültig",
            AnlagegutUmwandlungsGrund.Privatvermoegen =>
                "das Wirtschaftsgut gehört zum Privatvermögen; betriebliche Nutzungskosten werden gesondert erfasst",
            AnlagegutUmwandlungsGrund.BetrieblicherAnteilUnbrauchbar =>
                "der betriebliche Anteil liegt außerhalb von 0 bis 100 Prozent",
            AnlagegutUmwandlungsGrund.GwgGrenzeNichtHinterlegt =>
                "zum Abschreibungsbeginn ist keine Betragsgrenze für geringwertige Wirtschaftsgüter hinterlegt; "
                + "ein Sofortabzug ohne bekannte Grenze wäre geraten",
            AnlagegutUmwandlungsGrund.GwgUeberDerGrenze =>
                "als geringwertiges Wirtschaftsgut erfasst, aber die Anschaffungskosten liegen über der "
                + "zum Abschreibungsbeginn geltenden Grenze",
            AnlagegutUmwandlungsGrund.GehoertInSammelposten =>
                "das Wirtschaftsgut gehört in einen Jahres-Sammelposten (§ 6 Abs. 2a EStG), für sein "
                + "Wirtschaftsjahr wurde aber keiner gebildet — die Wahl des Jahres ist widersprüchlich, das Gut "
                + "liegt außerhalb des Bandes, oder die Regel ist zum Abschreibungsbeginn nicht hinterlegt",
            AnlagegutUmwandlungsGrund.DegressivSatzUnzulaessig =>
                "als degressiv abgeschrieben erfasst, aber der gespeicherte Satz fehlt oder liegt über dem "
                + "Höchstsatz, der aus Anschaffung und Nutzungsdauer folgt (§ 7 Abs. 2 EStG); er wird weder "
                + "gekappt noch ersatzweise linear gerechnet",
            AnlagegutUmwandlungsGrund.DegressivAusserhalbFenster =>
                "als degressiv abgeschrieben erfasst, aber die Anschaffung liegt in keinem Zeitraum, für den "
                + "§ 7 Abs. 2 EStG die degressive Abschreibung zulässt",
            AnlagegutUmwandlungsGrund.ElektrofahrzeugAusserhalbFenster =>
                "als Elektrofahrzeug erfasst, aber die Anschaffung liegt nicht zwischen dem "
                + ElektrofahrzeugStaffel.Von.ToString("dd.MM.yyyy", De)
                + " und dem " + ElektrofahrzeugStaffel.Bis.ToString("dd.MM.yyyy", De)
                + " (§ 7 Abs. 2a EStG)",
            _ => "der Grund ist nicht näher bestimmt; bitte melden",
        };

    /// <summary>
    /// Although it is declared last, this static readonly culture is set up before any static
    /// method of the class runs, so Ueberschrift and Ausfallzeile can rely on it.
    /// </summary>
    private static readonly CultureInfo De = new("de-DE");
}
