/*
 * Decides which documents count toward homepage revenue and with what sign. ZaehltFuerUmsatz
 * admits non-cancelled invoices, invoice corrections and credit notes, while WertVon selects
 * gross, net or VAT and applies the StatistikRegeln sign to every parseable type except plain
 * invoices.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Statistik;

/// <summary>
/// Umsatzregel der Startseite: aus der Dokumentenliste kommende Korrekturen werden
/// vorzeichenrichtig berücksichtigt; alle anderen Filter-/Auswertungsregeln bleiben unverändert.
/// </summary>
public static class StartseitenUmsatzRegel
{
    public static bool ZaehltFuerUmsatz(Dokument? d)
    {
        if (d is null || d.Storniert)
            return false;
        // Unparseable type strings never count.
        if (!StatistikRegeln.TryParseDokumentArt(d.DokumentTyp, out DokumentArt art))
            return false;

        return art is DokumentArt.Rechnung
            or DokumentArt.Rechnungskorrektur
            or DokumentArt.Gutschrift;
    }

    public static decimal WertVon(Dokument? d, string typ)
    {
        if (d is null)
            return 0;

        // Any other typ string yields 0.
        decimal roh = typ switch
        {
            "Brutto" => d.Brutto,
            "Netto" => d.Netto,
            "MwSt" => d.Ust,
            _ => 0
        };
        // Plain invoices and unparseable types return the raw value unsigned.
        if (!StatistikRegeln.TryParseDokumentArt(d.DokumentTyp, out DokumentArt art) || art == DokumentArt.Rechnung)
            return roh;

        var regel = StatistikRegeln.Klassifiziere(art);
        return (decimal)StatistikRegeln.StatistikVorzeichenFuerBeleg(d, regel) * roh;
    }
}
