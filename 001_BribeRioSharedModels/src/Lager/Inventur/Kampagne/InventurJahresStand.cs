namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>
    /// Der Gesamtfortschritt eines Inventurjahres: die Kampagnen mit ihrem jeweiligen Stand, die Jahres-Summe
    /// der Kennzahlen und der Stand der Einzelinventuren.
    /// </summary>
    public sealed record InventurJahresStand(
        int Jahr,
        IReadOnlyList<InventurKampagnenStand> Kampagnen,
        InventurKennzahlen Summe,
        InventurEinzelinventurenStand Einzelinventuren);
}
