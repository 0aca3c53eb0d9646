/*
 * Copies a product's weight, dimensions, tariff number and origin country into a shipment
 * position, overwriting a field only when the product supplies a value, so any gaps keep the
 * position's existing data.
 */
using System;

namespace BribeRio.SharedModels.Versand
{
    /// <summary>
    /// Übernimmt vorhandene Artikelstammdaten in eine Zeile.
    /// </summary>
    public static class ShipmentPositionArtikelUebernahme
    {
        /// <summary>
        /// The target position is changed in place and nothing is returned.
        /// </summary>
        public static void Uebernehmen(ShipmentPosition ziel, Produkt artikel)
        {
            // A null target or product makes the call a silent no-op instead of throwing.
            if (ziel == null || artikel == null)
            {
                return;
            }

            if (artikel.GewichtKg.HasValue)
            {
                ziel.EinzelgewichtKg = (decimal)artikel.GewichtKg.Value;
            }

            if (artikel.LaengeCm.HasValue)
            {
                ziel.LaengeCm = (decimal)artikel.LaengeCm.Value;
            }

            if (artikel.BreiteCm.HasValue)
            {
                ziel.BreiteCm = (decimal)artikel.BreiteCm.Value;
            }

            if (artikel.HoeheCm.HasValue)
            {
                ziel.HoeheCm = (decimal)artikel.HoeheCm.Value;
            }

            // Whitespace-only text counts as missing, so it cannot blank out existing values, and
            // copied text is trimmed.
            if (!string.IsNullOrWhiteSpace(artikel.Zolltarifnummer))
            {
                ziel.HsCode = artikel.Zolltarifnummer.Trim();
            }

            if (!string.IsNullOrWhiteSpace(artikel.Country))
            {
                ziel.Ursprungsland = artikel.Country.Trim();
            }
        }
    }
}
