/*
 * Copies a product's weight, dimensions, tariff number and country of origin into a shipment
 * position, converting the double values to decimal with DezimalWandlung and normalising the
 * country with ZollUrsprungsland. Each value is copied only when the product has it, so an
 * existing value on the position stays when the product field is empty.
 */
using BribeRio.SharedModels.Helper;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Versandteil-Stammdaten (Gewicht, Maße, HSCode) übernimmt die Versandmaske aus dem
/// gewählten Produkt in die Versendung.
/// </summary>
public static class ShipmentPositionArtikelUebernahme
{
    public static void Uebernehmen(ShipmentPosition ziel, Produkt artikel)
    {
        // A null on either side leaves the position unchanged instead of throwing.
        if (ziel == null || artikel == null)
        {
            return;
        }

        if (artikel.GewichtKg.HasValue)
        {
            ziel.EinzelgewichtKg = DezimalWandlung.AusDouble(artikel.GewichtKg.Value);
        }

        if (artikel.LaengeCm.HasValue)
        {
            ziel.LaengeCm = DezimalWandlung.AusDouble(artikel.LaengeCm.Value);
        }

        if (artikel.BreiteCm.HasValue)
        {
            ziel.BreiteCm = DezimalWandlung.AusDouble(artikel.BreiteCm.Value);
        }

        if (artikel.HoeheCm.HasValue)
        {
            ziel.HoeheCm = DezimalWandlung.AusDouble(artikel.HoeheCm.Value);
        }

        if (!string.IsNullOrWhiteSpace(artikel.Zolltarifnummer))
        {
            // Surrounding whitespace is trimmed, and a blank tariff number never overwrites an
            // existing HS code.
            ziel.HsCode = artikel.Zolltarifnummer.Trim();
        }

        if (!string.IsNullOrWhiteSpace(artikel.Country))
        {
            ziel.Ursprungsland = ZollUrsprungsland.Normalisiert(artikel.Country);
        }
    }
}
