using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur
{
    /// <summary>
    /// Die Statusmaschine der Inventur — die einzige Stelle, die regelt, welcher
    /// Statuswechsel überhaupt zulässig ist (W-1de).
    ///
    /// <para><b>W-1dc:</b> jede Veränderung einer Inventur geht
    /// hierdurch. Client <i>und</i> Server befragen denselben Satz von Regeln.
    /// Darum ist dies <i>eine</i> reine
    /// Funktion: keine Abhängigkeiten, kein Zeitgeber, kein Speicher.</para>
    ///
    /// <para><b>Gezählt wird nur in drei Zuständen</b> — <c>Offen</c>,
    /// <c>InBearbeitung</c> und <c>ZurPruefung</c>; im Entwurf noch nicht
    /// (die Zählung beginnt mit <c>Starten</c>).</para>
    ///
    /// <para>Ein Beleg entsteht nicht hier — die reine Funktion entscheidet <i>was
    /// gilt</i>, nicht <i>wann geschrieben wird</i>.</para>
    /// </summary>
    public static class InventurStatusMaschine
    {
        /// <summary>Ist dieser Status ein Endzustand? Dort gibt es keinen Pfeil mehr hinaus.</summary>
        public static bool IstEndzustand(InventurStatus status)
            => status == InventurStatus.Abgeschlossen || status == InventurStatus.Storniert;

        /// <summary>
        /// Zählungen nimmt eine Inventur <i>im Lauf</i> an — begonnen, nicht vorbei.
        /// </summary>
        public static bool DarfGezaehltWerden(InventurStatus status)
            => status == InventurStatus.Offen
             || status == InventurStatus.InBearbeitung
             || status == InventurStatus.ZurPruefung;

        /// <summary>
        /// Die Auswahl der Warengruppen/Lieferanten gehört in den Entwurf
        /// (W-1dz): ist sie nach dem Start änderbar, passt die gezählte
        /// Auswahl nicht mehr zur Inventur.
        /// </summary>
        public static bool DarfPositionsauswahlGeaendertWerden(InventurStatus status)
            => status == InventurStatus.Entwurf;

        /// <summary>
        /// Artikel dürfen im Entwurf und in jedem Status, in dem gezählt wird,
        /// aufgenommen werden.
        /// </summary>
        public static bool DarfArtikelAufgenommenWerden(InventurStatus status)
            => DarfGezaehltWerden(status) || status == InventurStatus.Entwurf;

        /// <summary>
        /// Prüft einen beantragten Schritt — die einzige Stelle, die entscheidet,
        /// ob er zulässig ist (W-1dc).
        /// </summary>
        public static InventurUebergangErgebnis Pruefe(InventurStatus aktuell, InventurSchritt schritt)
        {
            // Terminal states are checked before the step, so every step, cancelling included, is
            // refused once the inventory is closed or cancelled; Stornieren below relies on this
            // to stay out of end states.
            if (IstEndzustand(aktuell))
            {
                // Only two end states exist, so anything that is not Abgeschlossen here must be
                // Storniert.
                var art = aktuell == InventurStatus.Abgeschlossen ? "abgeschlossen" : "storniert";
                return InventurUebergangErgebnis.Nein(aktuell,
                    $"Die Inventur ist bereits {art} und kann nicht mehr verändert werden.");
            }

            // Every refusal returns the current status unchanged as the target, so a caller can
            // always read a status from the result.
            switch (schritt)
            {
                case InventurSchritt.Starten:
                    // Nur aus dem Entwurf.
                    return aktuell == InventurStatus.Entwurf
                        ? InventurUebergangErgebnis.Ok(InventurStatus.Offen)
                        : InventurUebergangErgebnis.Nein(aktuell,
                            "Nur eine Inventur im Entwurf kann gestartet werden.");

                // The first count moves Offen to InBearbeitung; later counts keep the status, so
                // counting while ZurPruefung does not send the inventory back into work.
                case InventurSchritt.Zaehlen:
                    return DarfGezaehltWerden(aktuell)
                        ? InventurUebergangErgebnis.Ok(aktuell == InventurStatus.Offen
                            ? InventurStatus.InBearbeitung : aktuell)
                        : InventurUebergangErgebnis.Nein(aktuell,
                            "In diesem Status kann nicht gezählt werden. Die Inventur muss zuerst gestartet werden.");

                // A repeat request from ZurPruefung gets its own message rather than the generic
                // one for non-running inventories, so the order of these two tests matters.
                case InventurSchritt.ZurPruefungGeben:
                    return aktuell == InventurStatus.ZurPruefung
                        ? InventurUebergangErgebnis.Nein(aktuell, "Die Inventur liegt bereits zur Prüfung.")
                        : aktuell != InventurStatus.Offen && aktuell != InventurStatus.InBearbeitung
                            ? InventurUebergangErgebnis.Nein(aktuell,
                                "Nur eine laufende Inventur kann zur Prüfung gegeben werden.")
                            : InventurUebergangErgebnis.Ok(InventurStatus.ZurPruefung);

                // Sending back always lands in InBearbeitung, never Offen, since counting has
                // already happened by then.
                case InventurSchritt.Zurueckweisen:
                    return aktuell == InventurStatus.ZurPruefung
                        ? InventurUebergangErgebnis.Ok(InventurStatus.InBearbeitung)
                        : InventurUebergangErgebnis.Nein(aktuell,
                            "Zurückgeben ist nur möglich, solange die Inventur zur Prüfung liegt.");

                // There is no direct path from Offen or InBearbeitung to Abgeschlossen; review is
                // a required stop.
                case InventurSchritt.Abschliessen:
                    // Nur aus ZurPruefung. Der Beleg entsteht nicht hier;
                    // hier wird nur geregelt, <i>ob</i> der Status wechseln darf.
                    return aktuell == InventurStatus.ZurPruefung
                        ? InventurUebergangErgebnis.Ok(InventurStatus.Abgeschlossen)
                        : InventurUebergangErgebnis.Nein(aktuell,
                            "Die Inventur muss zuerst zur Prüfung freigegeben werden, "
                            + "bevor sie abgeschlossen werden kann.");

                // Allowed from every non-terminal status, Entwurf included, because the end-state
                // check above has already returned.
                case InventurSchritt.Stornieren:
                    return InventurUebergangErgebnis.Ok(InventurStatus.Storniert);

                // Reached for an undefined numeric value cast to InventurSchritt; the raw number
                // then appears in the message.
                default:
                    return InventurUebergangErgebnis.Nein(aktuell, $"Unbekannter Schritt: {schritt}");
            }
        }

        /// <summary>
        /// Alle Schritte, die aus diesem Zustand erlaubt sind.
        /// </summary>
        public static IReadOnlyList<InventurSchritt> ErlaubteSchritte(InventurStatus aktuell)
            => Enum.GetValues(typeof(InventurSchritt))
                   .Cast<InventurSchritt>()
                   .Where(s => Pruefe(aktuell, s).Erlaubt)
                   .ToList();
    }
}
