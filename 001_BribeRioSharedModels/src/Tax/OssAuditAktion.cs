/*
 * Audit action kinds for the OSS module. They are numbered 0 to 16 in declaration order, with
 * Unbekannt as the default. AktionAbgelehnt records refused actions, and LoeschungAbgelehnt
 * records refused deletions.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum OssAuditAktion
    {
        Unbekannt = 0,

        TeilnahmeGeaendert = 1,

        VerzichtGeaendert = 2,

        SteuersatzRegelGeaendert = 3,

        GebietsRegelGeaendert = 4,

        SteuerentscheidungUebersteuert = 5,

        LedgerEintragErzeugt = 6,

        BerichtigungErstellt = 7,

        MeldungErzeugt = 8,

        MeldungGeprueft = 9,

        MeldungFreigegeben = 10,

        MeldungExportiert = 11,

        MeldungAlsUebermitteltMarkiert = 12,

        ZahlungErfasst = 13,

        LoeschungAbgelehnt = 14,

        RegelVersionGewechselt = 15,

        AktionAbgelehnt = 16,
    }
}
