namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>Das Ergebnis einer Anfrage an den Halter einer Stufe.</summary>
public sealed record MahnStufenBelegungErgebnis(
    MahnStufenBelegungArt Art,
    MahnStufenBelegungZeile? Stand)
{
    /// <summary>Die Anfrage hat die Tabelle nicht erreicht; es gibt keinen Stand.</summary>
    public static MahnStufenBelegungErgebnis NichtVerfuegbar { get; } = new(MahnStufenBelegungArt.NichtVerfuegbar, null);

    /// <summary>Der eine Stand, der als bestehend zählt.</summary>
    public bool IstErhalten => Art == MahnStufenBelegungArt.Erhalten;
}
