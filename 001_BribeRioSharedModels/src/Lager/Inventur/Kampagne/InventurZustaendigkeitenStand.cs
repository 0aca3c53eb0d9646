namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>
    /// Die Zuständigkeiten einer Kampagne: ein Bereich je Teammitglied, der gemeinsame Rest ohne Zuständigen
    /// (null, wenn es keinen gibt) und die Zuständigkeit je Regal.
    /// </summary>
    public sealed record InventurZustaendigkeitenStand(
        IReadOnlyList<InventurZustaendigkeit> Personen,
        InventurZustaendigkeit? Gesamt,
        IReadOnlyDictionary<InventurRegalSchluessel, InventurRegalZustaendigkeit> Regale)
    {
        public static InventurZustaendigkeitenStand Leer { get; } = new(
            new List<InventurZustaendigkeit>(), null,
            new Dictionary<InventurRegalSchluessel, InventurRegalZustaendigkeit>());
    }
}
