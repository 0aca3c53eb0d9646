/*
 * Lists the sort keys of the payment overview, valued 0 to 17 in declaration order, so inserting a
 * member renumbers every later one.
 */
namespace BribeRio.SharedModels
{
    public enum ZahlungUebersichtSortierung
    {
        Datum,
        Quelle,
        BelegNr,
        Partner,
        Betrag,
        Zahlungsart,
        Konto,
        Status,
        Offen,
        RechnungBrutto,
        BezahltGesamt,
        Bemerkung,
        ErfasstVon,
        ErfasstAm,
        ZahlungsdatumFallend,
        Brutto,
        Bezahlt,
        ErstelltAm,
    }
}
