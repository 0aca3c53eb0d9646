namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Eine wählbare Verpackung für die Auswahlliste.
/// </summary>
/// <param name="Id">
/// Vorlagen-Id, oder <see cref="EigeneMasse"/> für die Zeile
/// „eigene Maße" – dann hängt an der Belegung keine <see cref="Verpackungsvorlage"/>.
/// </param>
/// <param name="Name">Anzeigetext der Zeile.</param>
/// <param name="Masse">Maße als Text.</param>
public sealed record VerpackungsOption(int Id, string Name, string Masse)
{
    /// <summary>Sentinel-Id der Zeile „eigene Maße".</summary>
    public const int EigeneMasse = 0;

    /// <summary>
    /// Id 0 never resolves through Finde, which only accepts positive Ids.
    /// </summary>
    public bool IstEigeneMasse => Id == EigeneMasse;
}
