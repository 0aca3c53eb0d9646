using System.Collections.Generic;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Reklamationen;

/// <summary>
/// Welche Sprachschlüssel an einem Fall stehen, je nach Richtung. Gemeinsam, weil Anzeiger und Sitzungstür
/// <em>denselben</em> Schlüssel ausliefern und er in den <em>Sprachdateien</em> belegt sein muss (Regelwerk 7.4).
/// <em>Bewusst ohne Laufzeitbibliothek.</em>
/// </summary>
public static class FallBeschriftung
{
    /// <summary>
    /// Every key starts with this prefix. Changing it renames all keys, and the language files must
    /// follow.
    /// </summary>
    private const string P = "Purchasing.Case.";

    /// <summary>
    /// Only GegenLieferant gets supplier keys; every other direction value gets the customer keys.
    /// </summary>
    private static bool ZumLieferanten(ReklamationRichtung richtung) => richtung == ReklamationRichtung.GegenLieferant;

    /// <summary>
    /// Schlüssel des Fenstertitels.
    /// </summary>
    public static string TitelSchluessel(ReklamationRichtung richtung) =>
        ZumLieferanten(richtung) ? P + "Title.SupplierCase" : P + "Title.CustomerCase";

    /// <summary>
    /// Schlüssel für den Gegenpartner, etwa „Kunde".
    /// </summary>
    public static string PartnerSchluessel(ReklamationRichtung richtung) =>
        ZumLieferanten(richtung) ? P + "Field.Supplier" : P + "Field.Customer";

    /// <summary>
    /// Schlüssel für die Kontaktperson des Gegenpartners.
    /// </summary>
    public static string AnsprechpartnerSchluessel(ReklamationRichtung richtung) =>
        ZumLieferanten(richtung) ? P + "Field.SupplierContact" : P + "Field.CustomerContact";

    /// <summary>
    /// Schlüssel der Spalte und des Feldes für die Forderung.
    /// </summary>
    public static string ForderungSchluessel(ReklamationRichtung richtung) =>
        ZumLieferanten(richtung) ? P + "Field.OurClaim" : P + "Field.CustomerClaim";

    /// <summary>
    /// Schlüssel für die Entscheidung.
    /// </summary>
    public static string EntscheidungSchluessel(ReklamationRichtung richtung) =>
        ZumLieferanten(richtung) ? P + "Field.SupplierDecision" : P + "Field.OwnDecision";

    /// <summary>
    /// Schlüssel für das Feld, in dem der Text zur Gegenseite steht.
    /// </summary>
    public static string GegenseitentextSchluessel(ReklamationRichtung richtung) =>
        ZumLieferanten(richtung) ? P + "Field.TextForSupplier" : P + "Field.TextForCustomer";

    /// <summary>
    /// Schlüssel für den Ablehnungsgrund.
    /// </summary>
    public static string AblehnungSchluessel(ReklamationRichtung richtung) =>
        ZumLieferanten(richtung) ? P + "Field.SupplierRejectionReason" : P + "Field.OwnRejectionReason";

    /// <summary>
    /// Schlüssel der Kontaktart „eingehend", die Kundensicht wie die Lieferantensicht.
    /// </summary>
    public static string EingehendSchluessel(ReklamationRichtung richtung) =>
        ZumLieferanten(richtung) ? P + "Contact.FromSupplier" : P + "Contact.FromCustomer";

    /// <summary>
    /// Alle Schlüssel dieser Richtung – für die Deckung in den Sprachdateien.
    /// </summary>
    public static IEnumerable<string> AlleSchluessel(ReklamationRichtung richtung)
    {
        // Must list every key method in this class. A new method left out here escapes the check
        // for coverage in the language files.
        yield return TitelSchluessel(richtung);
        yield return PartnerSchluessel(richtung);
        yield return AnsprechpartnerSchluessel(richtung);
        yield return ForderungSchluessel(richtung);
        yield return EntscheidungSchluessel(richtung);
        yield return GegenseitentextSchluessel(richtung);
        yield return AblehnungSchluessel(richtung);
        yield return EingehendSchluessel(richtung);
    }
}
