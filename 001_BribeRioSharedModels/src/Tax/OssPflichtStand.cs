namespace BribeRio.SharedModels.Tax
{
    public enum OssPflichtStand
    {
        ZahlungOffen,
        MeldungFehlt,
        Erledigt,
        Freigegeben,
        Exportiert,
        InArbeit,
        UmsatzFehlt,
        BelegBenoetigt,
        BopFehlt,
        NichtUebermittelt,
        KeineZahlung,
    }
}
