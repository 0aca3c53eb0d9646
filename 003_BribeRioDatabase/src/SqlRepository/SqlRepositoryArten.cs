/*
 * Three outcome enums with no explicit values. Two of them start with NichtGesetzt, so an unset
 * field of those types reads as NichtGesetzt; an unset AnlagegutAenderungsStand reads as
 * NichtVerfuegbar.
 */
namespace BribeRio.Database.SqlRepository
{
    public enum AbrechnungsFinalisierungsArt
    {
        NichtGesetzt,
        Finalisiert,
        Sperrkonflikt,
        SchlussrechnungVorhanden,
        StandGeaendert,
    }

    public enum AnlagegutAenderungsStand
    {
        NichtVerfuegbar,
        InzwischenGeaendert,
        Geschrieben,
        Unklar,
    }

    public enum FinalisierungsErgebnisArt
    {
        NichtGesetzt,
        Finalisiert,
        BereitsFinalisiert,
        Konflikt,
        ReconcileBlockiert,
        Sperrkonflikt,
        GuardVerletzt,
    }

}
