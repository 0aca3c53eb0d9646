using System;

namespace BribeRio.SharedModels.Calculation
{
    /// <summary>
    /// Gegenseitige Netto/Brutto-Nachführung und Umsatzsteuer-Snapshot
    /// beim Übergang in Steuerfreiheit. Reine Regellogik ohne UI-Bezug.
    ///
    /// Die Regel verlangt, immer den Wert des zuletzt manuell geänderten Felds als
    /// Ausgangsbasis zu nehmen. Diese Wahrheit trägt der ViewModell-State
    /// (<c>PositionEditorPreisQuelle</c>); hier nutzen wir nur die Mathematik.
    /// </summary>
    public static class PositionPreisNachfuehrung
    {
        /// <summary>
        /// Brutto zum gegebenen Netto + Steuersatz über die zentrale Rechenregel,
        /// auf die Preisgenauigkeit gerundet. Null, wenn der Nettobetrag nicht vorliegt.
        /// </summary>
        public static decimal? BruttoFuerStammsatz(decimal netto, decimal ustProzent)
        {
            // A net of zero or less means no price exists, so null is returned rather than a gross
            // of 0. Example: 100 at 19 % gives 119.0000.
            return netto <= 0 ? (decimal?)null : Preisgenauigkeit.RundePreis(netto * (1m + ustProzent / 100m));
        }

        /// <summary>
        /// Netto zum gegebenen Brutto + Steuersatz (Gegenstück zu <see cref="BruttoFuerStammsatz"/>).
        /// </summary>
        public static decimal? NettoFuerStammsatz(decimal brutto, decimal ustProzent)
        {
            // The inverse of the gross calculation, also null for zero or less. Example: 119 at 19
            // % gives 100.0000.
            return brutto <= 0 ? (decimal?)null : Preisgenauigkeit.RundePreis(brutto / (1m + ustProzent / 100m));
        }

        /// <summary>
        /// Liefert das Brutto-Ergebnis für die aktuelle Nettoeingabe, sofern die Nachführung
        /// per <paramref name="bruttoFeldGesperrt"/> aktiv ist. Liefert <c>null</c>, wenn
        /// nicht aktiv.
        /// </summary>
        public static decimal? BruttoNachNettoEingabe(decimal netto, decimal ustProzent, bool bruttoFeldGesperrt)
        {
            // Null means the gross field is not locked, so the caller leaves the gross as it is.
            return bruttoFeldGesperrt ? BruttoFuerStammsatz(netto, ustProzent) : (decimal?)null;
        }

        /// <summary>
        /// Liefert das Netto-Ergebnis für die aktuelle Bruttoeingabe, sofern die Nachführung
        /// per <paramref name="nettoFeldGesperrt"/> aktiv ist. Liefert <c>null</c>, wenn
        /// nicht aktiv.
        /// </summary>
        public static decimal? NettoNachBruttoEingabe(decimal brutto, decimal ustProzent, bool nettoFeldGesperrt)
        {
            return nettoFeldGesperrt ? NettoFuerStammsatz(brutto, ustProzent) : (decimal?)null;
        }

        /// <summary>
        /// Gemeinsame Sperr-Auflösung für Netto- und Bruttofeld (wie
        /// <c>pos-editor.js</c> <c>fieldLocked</c>): Die <b>Firmenregel</b> zeigt nur an,
        /// was der Standard will — eine <b>Zeilenabweichung</b> hebt sie auf; die
        /// <b>Zeilen-Führung</b> und die Steuerfrei-/eigene-Steuerregel bleiben davon
        /// unberührt. Klein gehalten und testbar.
        /// </summary>
        public static bool FeldInZeileGesperrt(bool firmenSperre, bool zeileHatAbweichung)
        {
            // A row deviation cancels only the company lock. Example: company lock true with a
            // deviation gives false.
            return firmenSperre && !zeileHatAbweichung;
        }

        /// <summary>
        /// Brutto-Auflösung beim Verlassen des Nettofelds — die kanonische Entscheidung für
        /// <c>PositionEditorViewModel.BruttoNachNettoFeldVerlassen</c>. Gibt <c>null</c>, wenn
        /// das Netto unverändert ist. Ein Netto kleiner oder gleich null wird direkt
        /// nachgerechnet (Brutto = Netto × (1 + Satz/100), gerundet), wenn das Bruttofeld in
        /// der Zeile gesperrt ist oder das Netto führt (<paramref name="nettoFuehrt"/>);
        /// sonst folgt das Brutto nur bei gesperrtem Bruttofeld.
        /// </summary>
        public static decimal? BruttoNachNettoFeldVerlassen(
            decimal nettoBeimBetreten, decimal nettoJetzt, decimal ustProzent,
            bool bruttoFirmenSperre, bool zeileHatteAbweichung, bool nettoFuehrt)
        {
            // Leaving the field without an edit must never overwrite the gross, so null is
            // returned.
            if (nettoJetzt == nettoBeimBetreten)
            {
                return null;
            }
            bool bruttoAutoAusNetto = FeldInZeileGesperrt(bruttoFirmenSperre, zeileHatteAbweichung);
            // BruttoFuerStammsatz would return null for a net of zero or less, so these values are
            // calculated directly here. Example: -50 at 19 % gives -59.5000. For a positive net,
            // nettoFuehrt has no effect, and only the lock decides.
            return nettoJetzt <= 0 && (bruttoAutoAusNetto || nettoFuehrt)
                ? Preisgenauigkeit.RundePreis(nettoJetzt * (1m + ustProzent / 100m))
                : BruttoNachNettoEingabe(nettoJetzt, ustProzent, bruttoAutoAusNetto);
        }

        /// <summary>
        /// Spiegelbild von <see cref="BruttoNachNettoFeldVerlassen"/> (Brutto→Netto): kanonische
        /// Entscheidung für <c>PositionEditorViewModel.NettoNachBruttoFeldVerlassen</c>.
        /// </summary>
        public static decimal? NettoNachBruttoFeldVerlassen(
            decimal bruttoBeimBetreten, decimal bruttoJetzt, decimal ustProzent,
            bool nettoFirmenSperre, bool zeileHatteAbweichung, bool bruttoFuehrt)
        {
            if (bruttoJetzt == bruttoBeimBetreten)
            {
                return null;
            }
            bool nettoAutoAusBrutto = FeldInZeileGesperrt(nettoFirmenSperre, zeileHatteAbweichung);
            // This mirrors the net-to-gross path. Example: -119 at 19 % gives -100.0000.
            return bruttoJetzt <= 0 && (nettoAutoAusBrutto || bruttoFuehrt)
                ? Preisgenauigkeit.RundePreis(bruttoJetzt / (1m + ustProzent / 100m))
                : NettoNachBruttoEingabe(bruttoJetzt, ustProzent, nettoAutoAusBrutto);
        }

        /// <summary>
        /// Brutto-Anzeige nach einer Steuersatz-Änderung (Netto führt): bevorzugt das
        /// <b>unveränderte</b> Brutto, wenn nur die Steuerfreiheit aufgehoben wurde
        /// (<c>bruttoVorSteuerfreiheit</c> + unverändertes Netto); sonst aus dem
        /// neuen Satz gerechnet.
        /// </summary>
        public static decimal? BruttoNachSteuerautomatik(
            decimal netto, decimal neuerSatz, decimal? nettoVorSteuerfreiheit, decimal? bruttoVorSteuerfreiheit)
        {
            // Without a positive net there is nothing to derive.
            if (netto <= 0)
            {
                return null;
            }
            // A rate of zero or less is treated as 0 %, so the gross equals the rounded net.
            if (neuerSatz <= 0)
            {
                return BruttoFuerStammsatz(netto, 0m);
            }
            // The stored gross is restored only if the net is exactly the value it had before the
            // tax-free state. Any edit to the net falls through to a recalculation.
            if (bruttoVorSteuerfreiheit is decimal b2 && b2 > 0 && nettoVorSteuerfreiheit == netto)
            {
                return b2;
            }
            return BruttoFuerStammsatz(netto, neuerSatz);
        }

        /// <summary>
        /// Steuerfrei-/eigene-Steuerregel: beim Übergang in Steuerfreiheit
        /// wird der Positionssatz genullt. Versand-Zeilen übernehmen das Brutto ins Netto, sofern
        /// ein Satz und ein Brutto vorlagen; alle anderen Zeilen setzen Netto und Brutto auf den
        /// Betrag der führenden Seite.
        /// </summary>
        /// <param name="nettoPreise">Firmenregel: hält das Netto die Betragsführung?</param>
        public static void SnapshotSteuerfreiStellen(DokumentPositionSnapshot position, bool nettoPreise)
        {
            // A null position is ignored, and no rate is reset.
            if (position is null)
            {
                return;
            }

            // The row type is compared without regard to case, so "versand" also counts.
            if (string.Equals(position.PositionArt, "Versand", StringComparison.OrdinalIgnoreCase))
            {
                // Netto wird Kopie des Brutto — aber nur, wenn ein Satz und ein
                // Brutto vorliegen; eine Versand-Zeile ohne Satz bleibt unverändert.
                if (position.UmsatzsteuerProzent > 0m && position.EinzelpreisBrutto > 0m)
                {
                    position.EinzelpreisNetto = position.EinzelpreisBrutto;
                }
            }
            else
            {
                // The company rule picks the leading side. Example: 100 net and 119 gross become
                // 100/100 when net leads, or 119/119 when gross leads.
                decimal betrag = nettoPreise ? position.EinzelpreisNetto : position.EinzelpreisBrutto;
                // A leading amount of 0 leaves both prices unchanged.
                if (betrag != 0m)
                {
                    // Die führende Seite wird zu Netto und Brutto des neuen Zustands.
                    position.EinzelpreisNetto = betrag;
                    position.EinzelpreisBrutto = betrag;
                }
            }

            // This runs on every non-null path, including shipping rows that keep their prices, so
            // the rate is always 0 afterwards.
            position.UmsatzsteuerProzent = 0m;
        }
    }
}
