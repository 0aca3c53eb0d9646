/*
 * Kinds of OSS deadline hint; Ueberfaellig, with value zero, is the default.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum OssHinweisArt
    {
        Ueberfaellig,
        FristNah,
        MeldungFehlt,
        ZahlungOffen,
        PruefungUngeprueft,
        BelegeFehlen,
        PruefungFehlgeschlagen
    }
}
