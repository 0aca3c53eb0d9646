/*
 * Interest setting for dunning (none, statutory, or a fixed yearly rate), derived from an optional
 * MahnRegel.
 */
namespace BribeRio.SharedModels.Mahnwesen;

public readonly record struct MahnZinsVorgabe(
    MahnZinsArt Art,
    decimal Satz)
{
    public static MahnZinsVorgabe Keine =>
        new(MahnZinsArt.Keine, 0m);

    public static MahnZinsVorgabe Gesetzlich =>
        new(MahnZinsArt.Gesetzlich, 0m);

    /// <summary>
    /// Zero or negative rates fall back to Keine, so Fest(0m) equals Keine.
    /// </summary>
    public static MahnZinsVorgabe Fest(decimal satzProJahr) =>
        satzProJahr > 0m
            ? new(MahnZinsArt.Fest, satzProJahr)
            : Keine;

    public static MahnZinsVorgabe AusRegel(MahnRegel? regel) =>
        regel is null
            ? Keine
            : regel.ZinsenGesetzlich
                ? Gesetzlich
                : Fest(regel.ZinsSatzProJahr);
}
