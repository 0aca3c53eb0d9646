/*
 * Builds the default closing-text blocks for documents from a fixed table of title and text pairs
 * per document type. RohTexte maps a DokumentArt to its pairs, Fuer turns those pairs into new
 * BelegKonditionsBaustein objects with stepped sort positions and the active flag set, and Alle
 * collects Fuer for every value of the enum. Nothing is cached or shared: every call builds fresh
 * objects, so callers may change them without affecting later calls, and Anzahl rebuilds the whole
 * list just to count it.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels;

/// <summary>
/// Standard-Konditions-Bausteine für Belege – eine erste Aufstellung, die ein Admin ergänzt.
///
/// Je Belegart eine feste Liste von Endtexten:
/// <list type="bullet">
/// <item>Angebot: Bindefrist, Preise, Geltende Bedingungen</item>
/// <item>Rechnung: Zahlungsbedingungen, Eigentumsvorbehalt, Gewährleistung, Geltende Bedingungen</item>
/// <item>Auftragsbestätigung: Lieferzeit und -termine, Eigentumsvorbehalt, Geltende Bedingungen</item>
/// <item>Lieferschein und Packliste: Lieferzeit und -termine, Transportschäden, Untersuchungs- und
/// Rügepflicht, Gewährleistung, Eigentumsvorbehalt, Rücksendungen, Exportkontrolle und Sanktionen,
/// Geltende Bedingungen</item>
/// </list>
/// Andere Belegarten erhalten keine Bausteine.
/// </summary>
public static class StandardKonditionsBausteine
{
    /// Anzahl der Bausteine über alle Belegarten.
    public static int Anzahl => Alle().Count;

    /// Die ganze Liste (alle Belegarten in einem Zug).
    public static IReadOnlyList<BelegKonditionsBaustein> Alle()
    {
        // A fresh list on each call; it is the concatenation of the per-type lists in enum value
        // order, because Enum.GetValues returns the values sorted by their numeric value.
        var ergebnis = new List<BelegKonditionsBaustein>();
        // Types that have no case of their own in RohTexte fall to the discard arm, yield an empty
        // list and so add nothing here.
        foreach (DokumentArt art in Enum.GetValues(typeof(DokumentArt)))
            ergebnis.AddRange(Fuer(art));
        // Each entry keeps its own DokumentArt and Reihenfolge, so the combined list can be split
        // by type again; Reihenfolge restarts at 10 for every type rather than running on across
        // types.
        return ergebnis;
    }

    /// Die Bausteine für eine Belegart.
    public static IReadOnlyList<BelegKonditionsBaustein> Fuer(DokumentArt art)
    {
        // The pairs come already in display order, and their position in this list alone decides
        // the Reihenfolge assigned below.
        var texte = RohTexte(art);
        // Built anew per call, so the returned objects belong to the caller and are never reused
        // by a later call.
        var ergebnis = new List<BelegKonditionsBaustein>();
        // An empty pair list, as for any type matched only by the discard arm, gives an empty
        // result, never null.
        for (var i = 0; i < texte.Count; i++)
        {
            // DokumentArt is stored as the enum's integer value. Reihenfolge is (i + 1) * 10, so
            // for Angebot the positions are Bindefrist 10, Preise 20, Geltende Bedingungen 30; the
            // gaps of ten leave room to place another block between two defaults without
            // renumbering them.
            ergebnis.Add(new BelegKonditionsBaustein
            {
                DokumentArt = (int)art,
                Titel = texte[i].Titel,
                Inhalt = texte[i].Text,
                Reihenfolge = (i + 1) * 10,
                Aktiv = true,
            });
        }
        // With the current table the list has three entries for Angebot and Auftragsbestaetigung,
        // four for the invoice group and eight for Lieferschein and Packliste.
        return ergebnis;
    }

    /// <summary>
    /// Several types share one arm: Rechnung, ServiceAuftrag and Rechnerabstimmung get the same
    /// four blocks, and Lieferschein and Packliste the same eight. The same title, such as
    /// Eigentumsvorbehalt or Gewährleistung, appears under several types with differing wording, so
    /// a title alone does not pin down one text. The discard arm returns an empty list for every
    /// other type.
    /// </summary>
    private static IReadOnlyList<(string Titel, string Text)> RohTexte(DokumentArt art) => art switch
    {
        DokumentArt.Angebot =>
        [
            ("Bindefrist", "An dieses Angebot halten wir uns dreißig (30) Tage ab Angebotsdatum gebunden, sofern nichts anderes angegeben ist."),
            ("Preise", "Alle Preise verstehen sich, sofern nicht anders ausgewiesen, netto zuzüglich der gesetzlichen Umsatzsteuer sowie zuzüglich Verpackung und Versand. Zwischenverkauf bleibt vorbehalten."),
            ("Geltende Bedingungen", "Es gelten ausschließlich unsere Allgemeinen Geschäftsbedingungen, abrufbar unter <Webseite>. Entgegenstehenden Bedingungen widersprechen wir."),
        ],
        DokumentArt.Rechnung or DokumentArt.ServiceAuftrag or DokumentArt.Rechnerabstimmung =>
        [
            ("Zahlungsbedingungen", "Bitte begleichen Sie den Rechnungsbetrag ohne Abzug innerhalb der angegebenen Frist unter Angabe der Rechnungsnummer. Nach Fristablauf geraten Sie ohne weitere Mahnung in Verzug (§ 286 Abs. 3 BGB); wir berechnen dann Verzugszinsen in gesetzlicher Höhe."),
            ("Eigentumsvorbehalt", "Die gelieferte Ware bleibt bis zur vollständigen Bezahlung sämtlicher Forderungen aus der Geschäftsverbindung unser Eigentum (§ 449 BGB)."),
            ("Gewährleistung", "Für Sach- und Rechtsmängel haften wir nach den gesetzlichen Vorschriften. Gegenüber Unternehmern beträgt die Gewährleistungsfrist für neue Sachen zwölf (12) Monate ab Ablieferung; gegenüber Verbrauchern gelten die gesetzlichen Fristen."),
            ("Geltende Bedingungen", "Es gelten ausschließlich unsere Allgemeinen Geschäftsbedingungen, abrufbar unter <Webseite>."),
        ],
        DokumentArt.Auftragsbestaetigung =>
        [
            ("Lieferzeit und -termine", "Angegebene Liefertermine sind unverbindlich, sofern sie nicht ausdrücklich und schriftlich als verbindlich vereinbart wurden. Die Einhaltung unserer Lieferverpflichtungen setzt die rechtzeitige und ordnungsgemäße Belieferung durch unsere Vorlieferanten voraus."),
            ("Eigentumsvorbehalt", "Die gelieferte Ware bleibt bis zur vollständigen Bezahlung sämtlicher Forderungen aus der Geschäftsverbindung unser Eigentum (§ 449 BGB)."),
            ("Geltende Bedingungen", "Es gelten ausschließlich unsere Allgemeinen Geschäftsbedingungen, abrufbar unter <Webseite>."),
        ],
        DokumentArt.Lieferschein or DokumentArt.Packliste =>
        [
            ("Lieferzeit und -termine", "Angegebene Liefertermine sind unverbindlich, sofern sie nicht ausdrücklich und schriftlich als verbindlich vereinbart wurden. Die Einhaltung unserer Lieferverpflichtungen setzt die rechtzeitige und ordnungsgemäße Belieferung durch unsere Vorlieferanten voraus. Teillieferungen sind zulässig, soweit sie für Sie zumutbar sind."),
            ("Transportschäden", "Bitte prüfen Sie die Sendung bei Anlieferung auf äußerlich erkennbare Schäden und lassen Sie sich diese vom Transportunternehmen schriftlich bestätigen. Erkennbare Transportschäden melden Sie uns bitte innerhalb von sieben (7) Tagen, verdeckte Schäden unverzüglich nach ihrer Entdeckung. Bewahren Sie die Originalverpackung bis zur Klärung auf."),
            ("Untersuchungs- und Rügepflicht", "Gegenüber Unternehmern gilt § 377 HGB: Die Ware ist unverzüglich nach Ablieferung zu untersuchen. Offensichtliche Mängel sind uns innerhalb von sieben (7) Werktagen schriftlich anzuzeigen, versteckte Mängel unverzüglich nach ihrer Entdeckung. Unterbleibt die Anzeige, gilt die Ware insoweit als genehmigt."),
            ("Gewährleistung", "Für Sach- und Rechtsmängel haften wir nach den gesetzlichen Vorschriften der §§ 434 ff. BGB. Gegenüber Unternehmern beträgt die Gewährleistungsfrist für neue Sachen zwölf (12) Monate ab Ablieferung. Gegenüber Verbrauchern im Sinne des § 13 BGB gelten die gesetzlichen Fristen unverändert; bei gebrauchten Sachen kann die Frist nach § 476 Abs. 2 BGB auf ein Jahr verkürzt werden, sofern dies wirksam vereinbart wurde."),
            ("Eigentumsvorbehalt", "Die gelieferte Ware bleibt bis zur vollständigen Bezahlung sämtlicher Forderungen aus der Geschäftsverbindung unser Eigentum (§ 449 BGB). Bis zum Eigentumsübergang darf die Ware weder verpfändet noch zur Sicherheit übereignet werden. Über Zugriffe Dritter auf die Vorbehaltsware sind wir unverzüglich zu unterrichten."),
            ("Rücksendungen", "Rücksendungen stimmen Sie bitte vorab mit uns ab. Geöffnete Originalverpackungen und Geräte mit beschädigtem Siegel können von der Rücknahme ausgeschlossen sein. Bitte legen Sie jeder Rücksendung eine Kopie dieses Lieferscheins bei, damit wir die Sendung zuordnen können."),
            ("Exportkontrolle und Sanktionen", "Die gelieferten Produkte können den Exportkontroll- und Sanktionsvorschriften der Bundesrepublik Deutschland, der Europäischen Union und gegebenenfalls der Vereinigten Staaten unterliegen. Bei Ausfuhr, Wiederausfuhr oder sonstiger Weitergabe sind diese Vorschriften einzuhalten und erforderliche Genehmigungen eigenverantwortlich einzuholen. Eine Weitergabe an sanktionierte Empfänger oder in embargobetroffene Gebiete ist unzulässig."),
            ("Geltende Bedingungen", "Es gelten ausschließlich unsere Allgemeinen Geschäftsbedingungen. Sie sind abrufbar unter <Webseite> und werden Ihnen auf Wunsch zugesandt. Entgegenstehenden oder abweichenden Bedingungen widersprechen wir."),
        ],
        _ => [],
    };
}
