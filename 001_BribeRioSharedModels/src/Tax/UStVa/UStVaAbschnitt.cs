namespace BribeRio.SharedModels.Tax.UStVa
{
    /// <summary>
    /// Ein Abschnitt des UStVa-Formulars mit Kennung und Titel.
    /// </summary>
    public sealed record UStVaAbschnitt(string Kennung, string Titel);
}
