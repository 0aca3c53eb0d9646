/*
 * Pairs the kind of save outcome with the stored settings state, when there is one.
 */
namespace BribeRio.SharedModels.Mahnwesen
{
    public sealed record MahnEinstellungenSpeicherErgebnis(
            MahnEinstellungenSpeicherArt Art,
            MahnEinstellungen? Stand = null);
}
