/*
 * Holds the result kind of a reservation and, when there is one, its state; NichtVerfuegbar
 * carries no state.
 */
namespace BribeRio.SharedModels.Mahnwesen;

public sealed record MahnVersandReservierungErgebnis(
    MahnVersandReservierungArt Art,
    MahnVersandReservierung? Stand)
{
    public static MahnVersandReservierungErgebnis NichtVerfuegbar { get; } =
        new(MahnVersandReservierungArt.NichtVerfuegbar, null);

    public bool IstErhalten => Art == MahnVersandReservierungArt.Erhalten;
}
