namespace BribeRio.SharedModels.Lager
{
    /// <summary>Eine geplante Storno-Rückbuchung: Artikel, Lagerort und Menge.</summary>
    public sealed record StornoRueckbuchungsZeile(int ProduktId, int LagerOrtId, int Menge);
}
