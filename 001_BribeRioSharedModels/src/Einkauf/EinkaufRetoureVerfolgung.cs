/*
 * Builds the delivery outlook shown for a purchase return. Arrived or finished returns get a fixed
 * delivered outlook, and unsent or untracked ones get an empty one. Only shipped returns with a
 * tracking number go to ZustellaussichtRechner with the carrier prognosis.
 */
using BribeRio.SharedModels.Versand;

namespace BribeRio.SharedModels.Einkauf;

public static class EinkaufRetoureVerfolgung
{
    public static bool IstVerfolgbar(EinkaufRetoureStatus status, string sendungsNr) =>
        !string.IsNullOrWhiteSpace(sendungsNr)
        && (status == EinkaufRetoureStatus.Versendet || status == EinkaufRetoureStatus.BeimLieferanten);

    public static Zustellaussicht Berechne(
        EinkaufRetoureStatus status,
        string sendungsNr,
        TrackingResult prognose,
        DateTime heute)
    {
        if (status == EinkaufRetoureStatus.Keine) return Zustellaussicht.Leer;

        // This check runs before IstVerfolgbar, so arrival is shown even when there is no tracking
        // number.
        if (status == EinkaufRetoureStatus.BeimLieferanten || status == EinkaufRetoureStatus.Erledigt)
        {
            return new Zustellaussicht(
                ZustellLage.Zugestellt,
                "Angekommen",
                "beim Lieferanten",
                "Die Rücksendung ist beim Lieferanten eingetroffen.");
        }

        if (!IstVerfolgbar(status, sendungsNr)) return Zustellaussicht.Leer;

        return ZustellaussichtRechner.Berechne(
            prognose,
            terminAnkommen: null,
            terminGescheitert: false,
            eigeneAbgebucht: false,
            vomDienstleisterVerfolgbar: true,
            heute: heute);
    }
}
