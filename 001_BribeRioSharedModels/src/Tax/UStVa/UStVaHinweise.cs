/*
 * Collects fixed German notice texts for the VAT advance return form, each telling the user what
 * to check by hand, plus two builders that insert a failure reason into such a notice.
 */
namespace BribeRio.SharedModels.Tax.UStVa;

/// <summary>
/// Ehrliche Begründungen statt kommentarloser Platzhalter im Formular.
/// </summary>
public static class UStVaHinweise
{
    public const string LeeresFormular =
        "Leeres Formular: Bitte alle steuerlichen Sachverhalte des Zeitraums selbst prüfen und die zutreffenden Felder ergänzen.";

    public const string DokumenteFehlen =
        "Nicht alle verknüpften Ausgangsdokumente wurden gefunden. Steuerentscheidungen und Beträge der betroffenen Belege prüfen.";

    public const string VerfahrenFehlt =
        "In den Firmendaten ist kein Soll-/Ist-Verfahren festgelegt. Besteuerungsart und steuerliche Zeitpunkte der Vorschläge ausdrücklich prüfen.";

    public const string Kleinunternehmer =
        "Die Firma ist als Kleinunternehmer geführt. Erklärungspflicht, ausgewiesene Steuer und Vorsteuerberechtigung für diesen Zeitraum ausdrücklich prüfen.";

    public const string Altbestand =
        "Altbestand ohne Formularstand. Für ein prüfbares PDF die Vorbereitung für 2026 neu aufbauen.";

    /// <summary>
    /// The reason is inserted unchanged. A null reason leaves an empty gap, since string
    /// interpolation renders null as empty.
    /// </summary>
    public static string DokumenteNichtLesbar(string grund) =>
        $"Ausgangsdokumente konnten nicht geladen werden: {grund}. Die Vorbelegung ist unvollständig.";

    /// <summary>
    /// Puts the document number first so the user can tell which receipt's amounts need checking.
    /// </summary>
    public static string PositionenNichtLesbar(string belegNr, string grund) =>
        $"Beleg {belegNr}: Positionen nicht lesbar ({grund}). Beträge selbst prüfen.";
}
