/*
 * Four calculation bases: prior year, quarterly without special prepayment, or founding in the
 * prior or filing year.
 */
namespace BribeRio.SharedModels.Tax.Dfv;

public enum DfvBerechnungsart
{
    Vorjahr,
    VierteljaehrlichOhneSondervorauszahlung,
    GruendungImVorjahr,
    GruendungImAnmeldungsjahr
}
