/*
 * Maps a product's website flag and stand timestamp to a visibility state, with an overload that
 * accepts the product itself and tolerates null.
 */
using BribeRio.SharedModels;

namespace BribeRio.SharedModels.Web;

public static class ProduktWebsiteStand {

    /// <summary>
    /// An explicit flag always wins over the timestamp: (true, any) gives Online, (null, some date)
    /// gives NichtImShop, and (null, null) gives Ungeprueft.
    /// </summary>
    public static ProduktWebsiteSichtbarkeit Bestimme(bool? websiteAktiv, DateTime? standAm) {
        if (websiteAktiv == true) {
            return ProduktWebsiteSichtbarkeit.Online;
        }

        if (websiteAktiv == false) {
            return ProduktWebsiteSichtbarkeit.Offline;
        }

        if (standAm.HasValue) {
            return ProduktWebsiteSichtbarkeit.NichtImShop;
        }

        return ProduktWebsiteSichtbarkeit.Ungeprueft;
    }

    /// <summary>
    /// A null product is treated like having neither flag nor timestamp, so it yields Ungeprueft.
    /// </summary>
    public static ProduktWebsiteSichtbarkeit Bestimme(Produkt? produkt) {
        return produkt is null
            ? ProduktWebsiteSichtbarkeit.Ungeprueft
            : Bestimme(produkt.WebsiteAktiv, produkt.WebsiteStandAm);
    }

    /// <summary>Ist das Produkt online oder offline im Shop, gilt es als im Shop.</summary>
    public static bool IstImShop(ProduktWebsiteSichtbarkeit stand) {
        return stand is ProduktWebsiteSichtbarkeit.Online or ProduktWebsiteSichtbarkeit.Offline;
    }
}
