/*
 * Search snippets whose Teile list is rebuilt by SuchMarkierung from Text and Markierungen on
 * every read.
 */
namespace BribeRio.SharedModels.Suche;

public sealed record TextTeil(string Text, bool IstTreffer);

public sealed record SuchAusschnitt(string Text, IReadOnlyList<TextBereich> Markierungen)
{
    public IReadOnlyList<TextTeil> Teile => SuchMarkierung.Teile(Text, Markierungen);
}
