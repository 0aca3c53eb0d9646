/*
 * Maps a product's website flag and check time to one of four visibility states, and tells which
 * states count as present in the shop.
 */
namespace BribeRio.SharedModels.Web;

/// <summary>Interpretation von <see cref="Produkt.WebsiteAktiv"/> und <see cref="Produkt.WebsiteStandAm"/> (Listen-Ausgabe im Abgleich).</summary>
public static class ProduktWebsiteStand
{
    public static ProduktWebsiteSichtbarkeit Bestimme(bool? websiteAktiv, DateTime? standAm)
    {
        // A set flag decides alone and the time is ignored; with no flag, a recorded time means it
        // was checked but not found.
        if (websiteAktiv == true) return ProduktWebsiteSichtbarkeit.Online;
        if (websiteAktiv == false) return ProduktWebsiteSichtbarkeit.Offline;
        if (standAm == null) return ProduktWebsiteSichtbarkeit.Ungeprueft;
        return ProduktWebsiteSichtbarkeit.NichtImShop;
    }

    /// <summary>
    /// A missing product counts as unchecked.
    /// </summary>
    public static ProduktWebsiteSichtbarkeit Bestimme(Produkt? produkt) =>
        produkt == null ? ProduktWebsiteSichtbarkeit.Ungeprueft : Bestimme(produkt.WebsiteAktiv, produkt.WebsiteStandAm);

    /// <summary>
    /// Only Online and Offline count, because only these come from a set flag.
    /// </summary>
    public static bool IstImShop(ProduktWebsiteSichtbarkeit stand) =>
        stand is ProduktWebsiteSichtbarkeit.Online or ProduktWebsiteSichtbarkeit.Offline;
}
