/*
 * Names a directed link from one document kind to another, with the source kind first in each
 * name, grouped by that source. AuftragToAuftrag and MahnungToMahnung link two documents of the
 * same kind.
 */
namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Values 0 to 29 are each used exactly once across the groups, so the next free number is 30.
    /// Moving lines between groups keeps their values.
    /// </summary>
    public enum DokumentLinkType
    {
        AngebotToAuftrag = 0,
        AngebotToRechnung = 1,
        AngebotToProforma = 2,
        AngebotToPackliste = 18,
        AngebotToHandelsrechnung = 25,

        AuftragToAuftrag = 3,
        AuftragToLieferschein = 4,
        AuftragToRechnung = 5,
        AuftragToPackliste = 17,
        AuftragToHandelsrechnung = 24,
        AuftragToEmpfangsbestaetigung = 29,

        AbschlagsrechnungToBasisDokument = 19,
        SchlussrechnungToBasisDokument = 20,
        SchlussrechnungToAbschlagsrechnung = 21,

        LieferscheinToRechnung = 6,
        LieferscheinToRueckgabe = 13,
        LieferscheinToPackliste = 16,
        LieferscheinToHandelsrechnung = 23,
        LieferscheinToEmpfangsbestaetigung = 27,

        ProformaToRechnung = 7,

        RechnungToMahnung = 8,
        RechnungToStorno = 10,
        RechnungToRechnungskorrektur = 11,
        RechnungToGutschrift = 12,
        RechnungToLieferschein = 14,
        RechnungToPackliste = 15,
        RechnungToHandelsrechnung = 22,
        RechnungToErsatzrechnung = 26,
        RechnungToEmpfangsbestaetigung = 28,

        MahnungToMahnung = 9,
    }
}
