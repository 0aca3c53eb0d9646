/*
 * Names three kinds of DATEV transfer: Erst, Wiederholung and Support.
 */
namespace BribeRio.SharedModels.Buchhaltung.Datev
{
    public enum DatevUebertragungsArt
    {
        Erst,
        Wiederholung,
        Support,
    }
}
