namespace BribeRio.SharedModels.Suche
{
    /// <summary>Ein Eintrag im Suchindex: ein Feld eines Belegs mit seinem Wert.</summary>
    public readonly record struct BelegSuchEintrag(BelegSuchFeld Feld, string Wert, int PositionNr, string Zusatz);
}
