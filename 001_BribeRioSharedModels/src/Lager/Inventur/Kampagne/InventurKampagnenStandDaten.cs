namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>
    /// Der berechnete Stand einer Kampagne: Kennzahlen und Phase der ganzen Kampagne, der Stand je Regal und
    /// je Platz, und ob die Plätze in mehreren Gebäuden liegen.
    /// </summary>
    public sealed record InventurKampagnenStand(
        InventurKampagne Kampagne,
        InventurKennzahlen Kennzahlen,
        InventurKampagnePhase Phase,
        IReadOnlyList<InventurRegalStand> Regale,
        IReadOnlyList<InventurKampagnenPlatzStand> Plaetze,
        bool MehrereGebaeude);
}
