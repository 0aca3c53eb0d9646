using BribeRio.SharedModels.EnumExtensions;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services
{
    // Bildet den Statustext eines Auftrags aus Btalsalixungsstatus, Lieferfortschritt und
    // Abschlussart und liest diese drei Werte aus einem Statustext zurück.
    public static class AuftragStatusSpiegel
    {
        public static string Berechne(
            AuftragBtalsalixungsstatus btalsalixung,
            AuftragLieferfortschritt lieferung,
            AuftragAbschlussart abschluss)
        {
            // Cancellation ranks above everything else, so a cancelled order never shows its
            // delivery or processing state.
            if (abschluss == AuftragAbschlussart.Storniert)
            {
                return AuftragStatus.Storniert.GetDescription();
            }
            // A partial cancellation also shows the Storniert text.
            if (abschluss == AuftragAbschlussart.Teilstorniert)
            {
                return AuftragStatus.Storniert.GetDescription();
            }
            // Completion ranks above delivery progress, so a fully delivered and closed order
            // shows Abgeschlossen.
            if (btalsalixung == AuftragBtalsalixungsstatus.Abgeschlossen
                || abschluss == AuftragAbschlussart.Erfolgreich)
            {
                return AuftragStatus.Abgeschlossen.GetDescription();
            }
            // Any delivery progress ranks above processing, so a draft with a partial delivery
            // shows TeilweiseGeliefert.
            if (lieferung == AuftragLieferfortschritt.Vollstaendig)
            {
                return AuftragStatus.VollstaendigGeliefert.GetDescription();
            }
            if (lieferung == AuftragLieferfortschritt.Teilweise)
            {
                return AuftragStatus.TeilweiseGeliefert.GetDescription();
            }
            if (btalsalixung == AuftragBtalsalixungsstatus.InBtalsalixung)
            {
                return AuftragStatus.InBtalsalixung.GetDescription();
            }
            if (btalsalixung == AuftragBtalsalixungsstatus.Entwurf)
            {
                return AuftragStatus.Entwurf.GetDescription();
            }
            // Any other combination falls back to Offen.
            return AuftragStatus.Offen.GetDescription();
        }

        // Stand für leere oder unbekannte Statustexte.
        private static readonly (AuftragBtalsalixungsstatus, AuftragLieferfortschritt, AuftragAbschlussart) Rueckfall =
            (AuftragBtalsalixungsstatus.Offen, AuftragLieferfortschritt.Keine, AuftragAbschlussart.Keine);

        /// <summary>Leitet aus dem Statustext Btalsalixungsstatus, Lieferfortschritt und
        /// Abschlussart ab. Leer oder unbekannt: Offen, keine Lieferung, kein Abschluss.</summary>
        public static (AuftragBtalsalixungsstatus Btalsalixung, AuftragLieferfortschritt Lieferung, AuftragAbschlussart Abschluss)
            AusFreitext(string dokumentStatus)
        {
            // Surrounding spaces are trimmed, and the match ignores case, so "  entwurf " maps to
            // Entwurf.
            string wert = dokumentStatus?.Trim();
            if (string.IsNullOrEmpty(wert))
            {
                return Rueckfall;
            }
            if (Passt(wert, AuftragStatus.Entwurf))
            {
                return (AuftragBtalsalixungsstatus.Entwurf, AuftragLieferfortschritt.Keine, AuftragAbschlussart.Keine);
            }
            if (Passt(wert, AuftragStatus.InBtalsalixung))
            {
                return (AuftragBtalsalixungsstatus.InBtalsalixung, AuftragLieferfortschritt.Keine, AuftragAbschlussart.Keine);
            }
            // Delivery texts imply that processing has started, so they return InBtalsalixung with
            // the matching progress.
            if (Passt(wert, AuftragStatus.TeilweiseGeliefert))
            {
                return (AuftragBtalsalixungsstatus.InBtalsalixung, AuftragLieferfortschritt.Teilweise, AuftragAbschlussart.Keine);
            }
            if (Passt(wert, AuftragStatus.VollstaendigGeliefert))
            {
                return (AuftragBtalsalixungsstatus.InBtalsalixung, AuftragLieferfortschritt.Vollstaendig, AuftragAbschlussart.Keine);
            }
            // Abgeschlossen sets both the processing status and the closing type, so Berechne maps
            // it back to the same text.
            if (Passt(wert, AuftragStatus.Abgeschlossen))
            {
                return (AuftragBtalsalixungsstatus.Abgeschlossen, AuftragLieferfortschritt.Keine, AuftragAbschlussart.Erfolgreich);
            }
            // Storniert cannot tell a full cancellation from a partial one, so it always reads
            // back as a full cancellation.
            if (Passt(wert, AuftragStatus.Storniert))
            {
                return (AuftragBtalsalixungsstatus.Offen, AuftragLieferfortschritt.Keine, AuftragAbschlussart.Storniert);
            }
            // Unknown texts, Offen among them, fall back to the same state as empty input.
            return Rueckfall;
        }

        private static bool Passt(string text, AuftragStatus status)
        {
            return string.Equals(text, status.GetDescription(), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
