/*
 * Coarse document class. Values are implicit from 0, and Andere covers all other documents.
 */
namespace BribeRio.SharedModels.Versand
{
    /// <summary>Grobe Belegklasse.</summary>
    public enum BelegKategorie
    {
        Auftrag,
        Lieferschein,
        Rechnung,
        Andere
    }
}
