namespace BribeRio.SharedModels.Tax.Dfv;

public enum DfvBerechnungsart
{
    VierteljaehrlichOhneSondervorauszahlung,
    GruendungImVorjahr,
    GruendungImAnmeldungsjahr
}
