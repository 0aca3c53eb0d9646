/*
 * Defines the document kinds as fixed numbers, with German display text attached through
 * DescriptionAttribute. The grouping comments sort members by topic, not by number, so the file
 * order does not match the values.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums
{

    /// <summary>
    /// Values 0 to 26 are each used exactly once, so the next free number is 27. Because every
    /// value is written out, moving a line changes nothing, but changing a number changes what any
    /// stored value means.
    /// </summary>
    public enum DokumentArt
    {
        // Angebote
        [Description("Angebot")] Angebot = 0,


        // Aufträge
        [Description("Auftrag")] Auftrag = 1,
        [Description("Auftragsbestätigung")] Auftragsbestaetigung = 2,


        //Rechungen
        [Description("Rechnung")] Rechnung = 3,
        [Description("Abschlagsrechnung")] Abschlagsrechnung = 14,
        [Description("Schlussrechnung")] Schlussrechnung = 15,
        [Description("Wiederkehrende Rechnung")] WiederkehrendeRechnung = 18,
        /// <summary>
        /// Stornorechnung is 6 and sits among the invoices by topic, while its numeric neighbours 5
        /// and 7 are Gutschrift and Mahnung.
        /// </summary>
        [Description("Stornorechnung")] Stornorechnung = 6,
        [Description("Proforma-Rechnung")] ProformaRechnung = 9,
        [Description("Rechnungskorrektur")] Rechnungskorrektur = 10,


        //Lieferung
        [Description("Lieferschein")] Lieferschein = 4,
        [Description("Packliste")] Packliste = 16,
        [Description("Handelsrechnung")] Handelsrechnung = 17,


        //Finanzen
        [Description("Gutschrift")] Gutschrift = 5,


        //Mahnungen & Kommunikation
        [Description("Mahnung")] Mahnung = 7,
        [Description("Bestellung")] Bestellung = 8,
        [Description("Schreiben")] Schreiben = 11,
        [Description("Rücksendeschein")] Ruecksendeschein = 12,
        [Description("Empfangsbestätigung")] Empfangsbestatiegung = 13,
        [Description("Ankaufsformular")] Ankaufsformular = 19,
    /// <summary>
    /// From here on the members have no Description attribute, so reflection finds no display text
    /// for values 20 to 26.
    /// </summary>
    GutschriftMitRechnung = 20,
    Kassenbon = 21,
    Korrekturrechnung = 22,
    Rechnerabstimmung = 23,
    RechnungMitGutschrift = 24,
    ReverseCharge = 25,
    ServiceAuftrag = 26,
    }
}
