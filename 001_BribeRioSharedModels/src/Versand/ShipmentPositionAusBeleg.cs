/*
 * Turns a document line into a shipment position. IstWare filters out blank, shipping,
 * withheld-VAT and service lines, as well as lines with a non-positive quantity. Stueckzahl rounds
 * the quantity to whole pieces, and Stueckwert spreads the discounted line net over those pieces.
 * Erstellen runs these steps in that order and returns null for any line that is not goods.
 */
using BribeRio.SharedModels.Positionen;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Erzeugt Versendungsposition aus einer Belegposition (Produkt / Pauschal).
/// </summary>
public static class ShipmentPositionAusBeleg
{
    /// <summary>Eine aufzunehmende Ware (keine System-/Versand-Zeile).</summary>
    public static bool IstWare(DokumentPositionSnapshot pos)
    {
        return pos != null
               && !ZeilentypExtensions.IstLeerzeile(pos)
               && !ZeilentypExtensions.IstVersand(pos)
               && !VersandPositionBuilder.IstVersandBezeichnung(pos.Bezeichnung)
               && !string.Equals(pos.Bezeichnung, "Von eBay einbehaltene USt", StringComparison.Ordinal)
               && !string.Equals(pos.ArtikelTyp, "Dienstleistung", StringComparison.OrdinalIgnoreCase)
               && pos.Anzahl > 0;
    }

    public static int Stueckzahl(decimal anzahl)
    {
        if (anzahl <= 0)
        {
            return 0;
        }

        // Rounds halves away from zero, and the floor of 1 means any positive fraction still
        // yields a piece: 0.3 gives 1 and 2.5 gives 3.
        return Math.Max(1, (int)Math.Round(anzahl, MidpointRounding.AwayFromZero));
    }

    /// <summary>Zeilennetto nach Rabatt.</summary>
    public static decimal Zeilennetto(DokumentPositionSnapshot pos)
    {
        // The discount is clamped to 0..100, which keeps the factor between 0 and 1. For example,
        // 2 × 10.00 at 10% gives 2 × 10.00 × 0.9 = 18.00.
        decimal rabatt = Math.Clamp(pos.RabattProzent, 0m, 100m);
        return pos.Anzahl * pos.EinzelpreisNetto * (1m - rabatt / 100m);
    }

    /// <summary>Zeilennetto geteilt durch Stückzahl, auf zwei Stellen gerundet.</summary>
    public static decimal Stueckwert(DokumentPositionSnapshot pos, int stueckzahl)
    {
        if (stueckzahl <= 0)
        {
            return 0m;
        }

        // Divides the unrounded line net, so a 10.00 line of 3 pieces gives 3.33 each. Piece
        // values times the count can therefore differ from the line net by cents.
        return Math.Round(Zeilennetto(pos) / stueckzahl, 2, MidpointRounding.AwayFromZero);
    }

    public static ShipmentPosition Erstellen(int shipmentId, DokumentPositionSnapshot pos)
    {
        if (pos == null || !IstWare(pos))
        {
            return null;
        }

        int stueck = Stueckzahl(pos.Anzahl);
        return new ShipmentPosition
        {
            ShipmentId = shipmentId,
            ProduktId = pos.ProduktID,
            ArtikelNr = pos.ArtikelNr ?? "",
            Bezeichnung = string.IsNullOrWhiteSpace(pos.Bezeichnung) ? pos.ArtikelNr ?? "" : pos.Bezeichnung,
            MengeGesamt = stueck,
            MengeGepackt = 0,
            EinzelpreisNetto = Stueckwert(pos, stueck),
        };
    }
}
