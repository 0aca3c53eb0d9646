using System.Collections.Generic;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Reklamationen
{
    /// <summary>
    /// Beschriftungsschlüssel aus der Perspektive des eigenen Hauses.
    ///
    /// <para>
    /// <see cref="ReklamationRichtung.GegenLieferant"/> bedeutet: die Forderung verlässt unser
    /// Haus — <b>wir sind der Kunde</b>, der Partner ist der Lieferant. Jeder andere
    /// Richtungswert wird behandelt wie „vom Kunden auf uns": der Partner ist der Kunde.
    /// </para>
    /// </summary>
    public static class FallBeschriftung
    {
        /// <summary>
        /// Common prefix of every key. All keys returned here start with it.
        /// </summary>
        private const string P = "Purchasing.Case.";

        /// <summary>Wir reklamieren beim Lieferanten.</summary>
        private static bool ZumLieferanten(ReklamationRichtung richtung) =>
            richtung == ReklamationRichtung.GegenLieferant;

        #region Wohin zeigt der Fall — Kunde oder Lieferant

        /// <summary>Kurzbeschriftung des Falles, je nach Perspektive „Kundenreklamation" oder
        /// „Lieferantenreklamation".</summary>
        public static string TitelSchluessel(ReklamationRichtung richtung)
            => ZumLieferanten(richtung) ? P + "Title.SupplierCase" : P + "Title.CustomerCase";

        /// <summary>Beschriftung des Partners: beim Lieferantenfall der Lieferant, sonst der Kunde.</summary>
        public static string PartnerSchluessel(ReklamationRichtung richtung)
            => ZumLieferanten(richtung) ? P + "Field.Supplier" : P + "Field.Customer";

        /// <summary>Ansprechpartner beim Partner.</summary>
        public static string AnsprechpartnerSchluessel(ReklamationRichtung richtung)
            => ZumLieferanten(richtung) ? P + "Field.SupplierContact" : P + "Field.CustomerContact";

        #endregion

        #region Was wird verlangt

        /// <summary>Beim Lieferantenfall stellen wir die Forderung, sonst kommt sie vom Kunden.</summary>
        public static string ForderungSchluessel(ReklamationRichtung richtung)
            => ZumLieferanten(richtung) ? P + "Field.OurClaim" : P + "Field.CustomerClaim";

        /// <summary>Beim Lieferantenfall entscheidet der Lieferant, sonst wir selbst.</summary>
        public static string EntscheidungSchluessel(ReklamationRichtung richtung)
            => ZumLieferanten(richtung) ? P + "Field.SupplierDecision" : P + "Field.OwnDecision";

        /// <summary>Text an den Partner.</summary>
        public static string GegenseitentextSchluessel(ReklamationRichtung richtung)
            => ZumLieferanten(richtung) ? P + "Field.TextForSupplier" : P + "Field.TextForCustomer";

        /// <summary>Ablehnungsgrund — beim Lieferantenfall der des Lieferanten, sonst der eigene.</summary>
        public static string AblehnungSchluessel(ReklamationRichtung richtung)
            => ZumLieferanten(richtung) ? P + "Field.SupplierRejectionReason" : P + "Field.OwnRejectionReason";

        /// <summary>Überschrift eingehender Kontakte des Partners.</summary>
        public static string EingehendSchluessel(ReklamationRichtung richtung)
            => ZumLieferanten(richtung) ? P + "Contact.FromSupplier" : P + "Contact.FromCustomer";

        #endregion

        /// <summary>
        /// Alle Beschriftungsschlüssel, die zur Richtung gehören.
        /// </summary>
        public static IEnumerable<string> AlleSchluessel(ReklamationRichtung richtung)
        {
            // Yields the eight keys always in this order, one for each perspective-dependent
            // label.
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
}
