namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Das Ergebnis des Investitionsvorschlags.
/// 
/// Der getypte Entwurf <see cref="Entwurf"/> ist ein Vorschlag unter Vorbehalt — der prüfende
/// Mensch entscheidet. <see cref="AbgeleiteteAngaben"/> benennt, welche Teile des Entwurfs nicht
/// aus der Belegposition stammen.
/// </summary>
public sealed class AnlagegutVorschlag
{
    /// <summary>
    /// The draft is a proposal only; the reviewing person decides whether it is adopted.
    /// </summary>
    public bool IstVorschlagbar { get; init; }
    public Anlagegut? Entwurf { get; init; }
    public string Grund { get; init; } = string.Empty;
    public IReadOnlyList<string> FehlendeAngaben { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AbgeleiteteAngaben { get; init; } = Array.Empty<string>();
}
