/*
 * Holds the status rules for an OSS return: the transition table, the check for whether a return
 * may still be rebuilt, and the stamping of user and time on each status. The status is stored as
 * text and read back through Aktuell, which falls back to Entwurf. Wechsle changes the status and
 * throws on invalid transitions. WechsleGeprueft first runs a permission and four-eyes rule, then
 * checks the table, and reports success or refusal together with an audit entry instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Statuswechsel einer OSS-Meldung (reine Regeln).
    ///
    /// Eine uebermittelte Meldung bleibt unveraendert (§18j UStG); Fehler werden ueber eine Berichtigung im
    /// Folgezeitraum korrigiert. Deshalb gibt es hier KEINEN Uebergang zurueck nach Entwurf oder zurueck aus
    /// "Uebermittelt".
    /// </summary>
    public static class OssMeldungsWorkflow
    {
        /// <summary>Zulaessige Statuswechsel je Ausgangsstatus.</summary>
        private static readonly Dictionary<OssReturnStatus, OssReturnStatus[]> Erlaubt = new()
        {
            [OssReturnStatus.Entwurf] = new[] { OssReturnStatus.PruefungErforderlich, OssReturnStatus.Geprueft, OssReturnStatus.Entwurf },
            [OssReturnStatus.PruefungErforderlich] = new[] { OssReturnStatus.Entwurf, OssReturnStatus.Geprueft },
            [OssReturnStatus.Geprueft] = new[] { OssReturnStatus.Entwurf, OssReturnStatus.Freigegeben, OssReturnStatus.PruefungErforderlich },
            [OssReturnStatus.Freigegeben] = new[] { OssReturnStatus.Exportiert, OssReturnStatus.Geprueft },
            [OssReturnStatus.Exportiert] = new[] { OssReturnStatus.Uebermittelt, OssReturnStatus.Freigegeben },
            [OssReturnStatus.Uebermittelt] = new[] { OssReturnStatus.Bezahlt, OssReturnStatus.KorrekturErforderlich, OssReturnStatus.Gesperrt },
            [OssReturnStatus.Bezahlt] = new[] { OssReturnStatus.KorrekturErforderlich, OssReturnStatus.Gesperrt },
            [OssReturnStatus.KorrekturErforderlich] = new[] { OssReturnStatus.Gesperrt },
            [OssReturnStatus.Gesperrt] = Array.Empty<OssReturnStatus>(),
        };

        /// <summary>
        /// A status missing from the table and Gesperrt, which has an empty list, allow no
        /// transition at all.
        /// </summary>
        public static bool WechselErlaubt(OssReturnStatus von, OssReturnStatus nach) =>
            Erlaubt.TryGetValue(von, out var zulaessig) && zulaessig.Contains(nach);

        /// <summary>
        /// Neu aggregierbar ist eine Meldung, solange sie nicht uebermittelt ist — bis einschliesslich
        /// <see cref="OssReturnStatus.Exportiert"/>. Danach bleibt sie unveraendert (§18j UStG); Abweichungen
        /// gehoeren in eine Berichtigung in einer spaeteren Meldung.
        /// </summary>
        public static bool DarfNeuAggregieren(OssReturnStatus status) => status switch
        {
            OssReturnStatus.Entwurf or OssReturnStatus.PruefungErforderlich or OssReturnStatus.Geprueft
                or OssReturnStatus.Freigegeben or OssReturnStatus.Exportiert => true,
            _ => false,
        };

        /// <summary>Setzt den Status und schreibt das Protokoll-Feld des neuen Standes.</summary>
        public static void Wechsle(OssReturn meldung, OssReturnStatus nach, string benutzer, DateTime? zeitpunkt = null)
        {
            if (meldung is null) throw new ArgumentNullException(nameof(meldung));

            var von = Aktuell(meldung);
            // Setting the same status again does nothing and leaves the existing stamps untouched.
            if (von == nach) return;

            if (!WechselErlaubt(von, nach))
            {
                throw new InvalidOperationException(
                    $"Statuswechsel {von} -> {nach} ist nicht zulaessig. " +
                    (von is OssReturnStatus.Uebermittelt or OssReturnStatus.Bezahlt
                        ? "Eine uebermittelte Meldung bleibt unveraendert; Fehler werden ueber eine Berichtigung im Folgezeitraum korrigiert (§18j UStG)."
                        : ""));
            }

            // Without an explicit time the current UTC time is used; WechsleGeprueft always passes
            // its own time.
            var jetzt = zeitpunkt ?? DateTime.UtcNow;
            // Stored as the enum name, which Aktuell parses back.
            meldung.Status = nach.ToString();

            // Only these five target states get a date and user. Entwurf, PruefungErforderlich,
            // KorrekturErforderlich and Gesperrt change only the status and leave the stamps of
            // earlier states as they are.
            switch (nach)
            {
                case OssReturnStatus.Geprueft:
                    meldung.GepruefeAm = jetzt;
                    meldung.GepruefeVon = benutzer;
                    break;
                case OssReturnStatus.Freigegeben:
                    meldung.FreigegebenAm = jetzt;
                    meldung.FreigegebenVon = benutzer;
                    break;
                case OssReturnStatus.Exportiert:
                    meldung.ExportiertAm = jetzt;
                    meldung.ExportiertVon = benutzer;
                    break;
                case OssReturnStatus.Uebermittelt:
                    meldung.UebermitteltAm = jetzt;
                    meldung.UebermitteltVon = benutzer;
                    break;
                case OssReturnStatus.Bezahlt:
                    meldung.BezahltAm = jetzt;
                    meldung.BezahltVon = benutzer;
                    break;
            }
        }

        /// <summary>
        /// Vier-Augen-Pruefung beim Freigeben: der Freigebende darf nicht der Ersteller der Meldung sein.
        ///
        /// Ist kein Ersteller bekannt, gilt die Pruefung als erfuellt; fehlt der Freigebende, nicht.
        /// </summary>
        public static bool VierAugenErfuellt(OssReturn meldung, string? freigebenderBenutzer)
        {
            // A null return or one without a creator counts as passing. After this line the return
            // is known to be non-null, so the line below can use it safely.
            if (string.IsNullOrWhiteSpace(meldung?.ErstelltVon)) return true;
            if (string.IsNullOrWhiteSpace(freigebenderBenutzer)) return false;
            // The comparison ignores case, so user names that differ only in upper and lower case
            // count as the same person.
            return !string.Equals(meldung.ErstelltVon, freigebenderBenutzer, StringComparison.OrdinalIgnoreCase);
        }

        public static OssReturnStatus Aktuell(OssReturn meldung)
        {
            // Enum.TryParse is case-sensitive here and also accepts numeric text. Anything it
            // cannot parse, including null or empty, is treated as Entwurf.
            return Enum.TryParse<OssReturnStatus>(meldung.Status, out var status) ? status : OssReturnStatus.Entwurf;
        }

        /// <summary>
        /// Vermerk fuer die <b>Selbstfreigabe</b>: er wird der Begruendung vorangestellt, wenn der Ersteller die
        /// Meldung bei ausgeschaltetem Vier-Augen-Prinzip selbst freigibt.
        /// </summary>
        public const string SelbstfreigabeVermerk =
            "Selbstfreigabe: Ersteller und Freigebender sind dieselbe Person (Vier-Augen-Prinzip in den " +
            "OSS-Einstellungen ausgeschaltet).";

        /// <summary>
        /// Wechsel mit Berechtigungs- und Vier-Augen-Pflicht, mit Ergebnis statt Exception (reine Regel, testbar).
        /// </summary>
        public static OssStatuswechselErgebnis WechsleGeprueft(
            OssReturn meldung, OssReturnStatus nach, string benutzer,
            Func<string, bool> hatRecht, DateTime zeitpunktUtc, bool vierAugenPflicht = false, string? begruendung = null)
        {
            if (meldung is null) throw new ArgumentNullException(nameof(meldung));
            if (hatRecht is null) throw new ArgumentNullException(nameof(hatRecht));

            var von = Aktuell(meldung);
            // Same-status requests succeed at once, with no permission check and no audit entry.
            if (von == nach)
            {
                return new OssStatuswechselErgebnis { Erfolgreich = true, Von = von, Nach = nach, Berechtigung = OssBerechtigungsErgebnis.Ok() };
            }

            // Permission is checked before the transition table, so a user without the right is
            // refused for lack of permission even when the transition itself would also be
            // invalid.
            var berechtigung = OssBerechtigungsRegel.DarfStatusWechseln(meldung, nach, benutzer, hatRecht, vierAugenPflicht);
            // Each refusal carries an audit entry keyed by the year and quarter, so rejected
            // attempts are recorded as well.
            if (!berechtigung.Erlaubt)
            {
                return new OssStatuswechselErgebnis
                {
                    Erfolgreich = false, Von = von, Nach = nach, Berechtigung = berechtigung,
                    Protokoll = OssAuditProtokoll.Abgelehnt(meldung.FirmaId, nameof(OssReturn), $"{meldung.Jahr}-Q{meldung.Quartal}", berechtigung, zeitpunktUtc, benutzer),
                };
            }

            if (!WechselErlaubt(von, nach))
            {
                // A transition the table does not allow is packed into the same permission result
                // type, so callers handle both kinds of refusal in one way.
                var ergebnis = OssBerechtigungsErgebnis.Fehlt("Oss.View",
                    $"Statuswechsel {von} -> {nach} ist nicht zulaessig." +
                    (von is OssReturnStatus.Uebermittelt or OssReturnStatus.Bezahlt
                        ? " Eine uebermittelte Meldung bleibt unveraendert; Fehler werden ueber eine Berichtigung im Folgezeitraum korrigiert (§18j UStG)."
                        : ""));
                return new OssStatuswechselErgebnis
                {
                    Erfolgreich = false, Von = von, Nach = nach, Berechtigung = ergebnis,
                    Protokoll = OssAuditProtokoll.Abgelehnt(meldung.FirmaId, nameof(OssReturn), $"{meldung.Jahr}-Q{meldung.Quartal}", ergebnis, zeitpunktUtc, benutzer),
                };
            }

            // Handelt der Ersteller selbst bei ausgeschaltetem Vier-Augen-Prinzip, wird das in der Begruendung vermerkt.
            if (nach is OssReturnStatus.Freigegeben or OssReturnStatus.Exportiert or OssReturnStatus.Uebermittelt
                && !string.IsNullOrWhiteSpace(meldung.ErstelltVon)
                && string.Equals(meldung.ErstelltVon, benutzer, StringComparison.OrdinalIgnoreCase)
                && !vierAugenPflicht)
            {
                // Self-release gets SelbstfreigabeVermerk; export or submission by the creator
                // gets a shorter note.
                string vermerk = nach == OssReturnStatus.Freigegeben
                    ? SelbstfreigabeVermerk
                    : "Durch den Ersteller der Meldung (Vier-Augen-Prinzip ausgeschaltet).";
                // The note is placed before any reason the caller gave, or replaces it when none
                // was given.
                begruendung = string.IsNullOrWhiteSpace(begruendung) ? vermerk : $"{vermerk} {begruendung}";
            }

            // Both the permission and the table have been checked by now and the status differs,
            // so Wechsle does not throw here; it only sets the status and the stamps.
            Wechsle(meldung, nach, benutzer, zeitpunktUtc);

            // The audit entry is built after the change, so it sees the updated return together
            // with the old and new status.
            return new OssStatuswechselErgebnis
            {
                Erfolgreich = true, Von = von, Nach = nach, Berechtigung = berechtigung,
                Protokoll = OssAuditProtokoll.MeldungsStatus(meldung, von, nach, zeitpunktUtc, benutzer, begruendung),
            };
        }
    }
}
