/*
 * A text range given by start and length; Ende is the position just past it.
 */
using BribeRio.Kern;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Suche;

public readonly record struct TextBereich(int Start, int Laenge)
{
    public int Start { get; init; } = Start;

    public int Laenge { get; init; } = Laenge;

    public int Ende => Start + Laenge;
}
