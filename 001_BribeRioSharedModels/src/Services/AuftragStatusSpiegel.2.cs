/*
 * Maps the three order dimensions (processing state, delivery progress and closing kind) onto one
 * status description, and reads such a description back into the three values. Berechne checks the
 * values in a fixed priority order, so the first matching rule decides the text. AusFreitext
 * recognises the descriptions that Berechne returns, except Offen, which it reaches through the
 * fallback triple. Some distinctions are lost on the way back: a partial cancellation reads back
 * as Storniert, and a completed order's delivery progress reads back as Keine.
 */
using BribeRio.SharedModels.EnumExtensions;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services
{
    // Bildet den Statustext eines Auftrags aus Bearbeitungsstatus, Lieferfortschritt und
    // Abschlussart und liest diese drei Werte aus einem Statustext zurück.
    public static class AuftragStatusSpiegel
    {
        public static string Berechne(
            AuftragBearbeitungsstatus bearbeitung,
            AuftragLieferfortschritt lieferung,
            AuftragAbschlussart abschluss)
        {
            // Cancellation outranks everything, so even a completed order with full delivery
            // reports Storniert.
            if (abschluss == AuftragAbschlussart.Storniert)
            {
                return AuftragStatus.Storniert.GetDescription();
            }
            // Partial cancellation yields the same Storniert text, so AusFreitext reads it back as
            // a full Storniert closing.
            if (abschluss == AuftragAbschlussart.Teilstorniert)
            {
                return AuftragStatus.Storniert.GetDescription();
            }
            // Either sign of completion is enough; for example, Abgeschlossen processing with
            // Teilweise delivery still gives Abgeschlossen, not TeilweiseGeliefert.
            if (bearbeitung == AuftragBearbeitungsstatus.Abgeschlossen
                || abschluss == AuftragAbschlussart.Erfolgreich)
            {
                return AuftragStatus.Abgeschlossen.GetDescription();
            }
            // Delivery progress outranks the processing state, so InBearbeitung with Vollstaendig
            // delivery reports VollstaendigGeliefert.
            if (lieferung == AuftragLieferfortschritt.Vollstaendig)
            {
                return AuftragStatus.VollstaendigGeliefert.GetDescription();
            }
            if (lieferung == AuftragLieferfortschritt.Teilweise)
            {
                return AuftragStatus.TeilweiseGeliefert.GetDescription();
            }
            if (bearbeitung == AuftragBearbeitungsstatus.InBearbeitung)
            {
                return AuftragStatus.InBearbeitung.GetDescription();
            }
            if (bearbeitung == AuftragBearbeitungsstatus.Entwurf)
            {
                return AuftragStatus.Entwurf.GetDescription();
            }
            // Any processing state other than the three checked above, such as Offen, ends here,
            // so the Rueckfall triple maps to this text.
            return AuftragStatus.Offen.GetDescription();
        }

        // Stand für leere oder unbekannte Statustexte.
        private static readonly (AuftragBearbeitungsstatus, AuftragLieferfortschritt, AuftragAbschlussart) Rueckfall =
            (AuftragBearbeitungsstatus.Offen, AuftragLieferfortschritt.Keine, AuftragAbschlussart.Keine);

        /// <summary>Leitet aus dem Statustext Bearbeitungsstatus, Lieferfortschritt und
        /// Abschlussart ab. Leer oder unbekannt: Offen, keine Lieferung, kein Abschluss.</summary>
        public static (AuftragBearbeitungsstatus Bearbeitung, AuftragLieferfortschritt Lieferung, AuftragAbschlussart Abschluss)
            AusFreitext(string dokumentStatus)
        {
            // Only the input is trimmed; Passt compares it, ignoring case, with the untrimmed
            // description.
            string wert = dokumentStatus?.Trim();
            if (string.IsNullOrEmpty(wert))
            {
                return Rueckfall;
            }
            if (Passt(wert, AuftragStatus.Entwurf))
            {
                // Each recognised text rebuilds a triple that Berechne turns back into the same
                // text; both delivery states come back with InBearbeitung processing.
                return (AuftragBearbeitungsstatus.Entwurf, AuftragLieferfortschritt.Keine, AuftragAbschlussart.Keine);
            }
            if (Passt(wert, AuftragStatus.InBearbeitung))
            {
                return (AuftragBearbeitungsstatus.InBearbeitung, AuftragLieferfortschritt.Keine, AuftragAbschlussart.Keine);
            }
            if (Passt(wert, AuftragStatus.TeilweiseGeliefert))
            {
                return (AuftragBearbeitungsstatus.InBearbeitung, AuftragLieferfortschritt.Teilweise, AuftragAbschlussart.Keine);
            }
            if (Passt(wert, AuftragStatus.VollstaendigGeliefert))
            {
                return (AuftragBearbeitungsstatus.InBearbeitung, AuftragLieferfortschritt.Vollstaendig, AuftragAbschlussart.Keine);
            }
            if (Passt(wert, AuftragStatus.Abgeschlossen))
            {
                // Delivery progress cannot be recovered from Abgeschlossen and comes back as
                // Keine.
                return (AuftragBearbeitungsstatus.Abgeschlossen, AuftragLieferfortschritt.Keine, AuftragAbschlussart.Erfolgreich);
            }
            if (Passt(wert, AuftragStatus.Storniert))
            {
                return (AuftragBearbeitungsstatus.Offen, AuftragLieferfortschritt.Keine, AuftragAbschlussart.Storniert);
            }
            // The Offen text lands here as well, as does any text that is not recognised.
            return Rueckfall;
        }

        private static bool Passt(string text, AuftragStatus status)
        {
            return string.Equals(text, status.GetDescription(), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
