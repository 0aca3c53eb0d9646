/*
 * Moves an OSS return through a fixed status graph. Wechsle reads the current status from the
 * stored text via Aktuell, checks the graph in Erlaubt, writes the new status name and stamps time
 * and user for the milestone statuses. WechsleGeprueft wraps this: it first asks
 * OssBerechtigungsRegel for permission, then checks the graph. It returns a result with an audit
 * entry instead of throwing, and a refused change leaves the return untouched. VierAugenErfuellt
 * compares creator and approver on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Freigabe-Workflow der OSS-Meldung.
///
/// Statuswechsel sind nur entlang der erlaubten Uebergaenge moeglich; es gibt keinen stillen
/// Automatikpfad.
/// </summary>
public static class OssMeldungsWorkflow
{
    /// <summary>Erlaubte Wechsel. Ein Schluessel ohne Eintrag ist ein Endstatus.</summary>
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

    /// <summary>Ist der Wechsel von <paramref name="von"/> nach <paramref name="nach"/> erlaubt?</summary>
    public static bool WechselErlaubt(OssReturnStatus von, OssReturnStatus nach) =>
        Erlaubt.TryGetValue(von, out OssReturnStatus[]? ziele) && ziele.Contains(nach);

    /// <summary>
    /// Wechselt den Status. Nicht erlaubte Wechsel werfen <see cref="InvalidOperationException"/>
    /// statt still zu scheitern; gleicher Status ist ein erlaubter No-Op (Doppelklick).
    /// </summary>
    public static void Wechsle(OssReturn meldung, OssReturnStatus nach, string? benutzer, DateTime? zeitpunkt = null)
    {
        if (meldung is null)
        {
            throw new ArgumentNullException(nameof(meldung));
        }

        // Aktuell parses case-sensitively, and text it cannot parse counts as Entwurf. A numeric
        // text outside the enum parses but finds no entry in Erlaubt, so every change away from it
        // is refused.
        OssReturnStatus von = Aktuell(meldung);

        // A repeated change returns before any stamp is written, so the first timestamp and user
        // are kept.
        if (von == nach)
        {
            return;
        }

        if (!WechselErlaubt(von, nach))
        {
            // Only changes out of Uebermittelt or Bezahlt get the extra hint that corrections go
            // into a later period.
            throw new InvalidOperationException(
                $"Statuswechsel {von} -> {nach} ist nicht zulaessig. " +
                (von is OssReturnStatus.Uebermittelt or OssReturnStatus.Bezahlt
                    ? "Eine uebermittelte Meldung bleibt unveraendert; Fehler werden ueber eine Berichtigung im Folgezeitraum korrigiert (§18j UStG)."
                    : string.Empty));
        }

        DateTime stempel = zeitpunkt ?? DateTime.UtcNow;
        // The status is stored as the enum name so that Aktuell can parse it back.
        meldung.Status = nach.ToString();

        // Only five target statuses record a stamp. Moving to Entwurf, PruefungErforderlich,
        // KorrekturErforderlich or Gesperrt changes the status alone and does not clear earlier
        // stamps; for example, Geprueft back to Entwurf keeps GepruefeAm.
        switch (nach)
        {
            case OssReturnStatus.Geprueft:
                meldung.GepruefeAm = stempel;
                meldung.GepruefeVon = benutzer;
                break;
            case OssReturnStatus.Freigegeben:
                meldung.FreigegebenAm = stempel;
                meldung.FreigegebenVon = benutzer;
                break;
            case OssReturnStatus.Exportiert:
                meldung.ExportiertAm = stempel;
                meldung.ExportiertVon = benutzer;
                break;
            case OssReturnStatus.Uebermittelt:
                meldung.UebermitteltAm = stempel;
                meldung.UebermitteltVon = benutzer;
                break;
            case OssReturnStatus.Bezahlt:
                meldung.BezahltAm = stempel;
                meldung.BezahltVon = benutzer;
                break;
        }
    }

    /// <summary>
    /// Vier-Augen-Prinzip: Wer die Meldung erstellt hat, darf sie nicht allein freigeben
    /// (<c>OSS.Reports.Approve</c>, reports-and-checklists.md 9.2). Ohne freigebenden Benutzer
    /// ist das Prinzip nicht erfuellt.
    /// </summary>
    public static bool VierAugenErfuellt(OssReturn meldung, string? freigebenderBenutzer)
    {
        // A null meldung or a blank creator yields true, so the check only refuses when a creator
        // is recorded.
        string? ersteller = meldung?.ErstelltVon;
        if (string.IsNullOrWhiteSpace(ersteller))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(freigebenderBenutzer))
        {
            return false;
        }

        // Names are compared case-insensitively and without trimming: user1 and USER1 count as the
        // same user, but a trailing space makes them differ.
        return !string.Equals(ersteller, freigebenderBenutzer, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Aktueller Status; unbekannte Texte gelten als Entwurf.</summary>
    public static OssReturnStatus Aktuell(OssReturn meldung) =>
        Enum.TryParse(meldung.Status, out OssReturnStatus status) ? status : OssReturnStatus.Entwurf;

    /// <summary>
    /// Geschuetzter Statuswechsel mit Berechtigung, Audit und Vier-Augen-Pruefung.
    ///
    /// Unberechtigte oder unzulaessige Wechsel veraendern die Meldung nicht, werden aber mit Akteur,
    /// Zeitpunkt und Ablehnungsgrund protokolliert.
    /// </summary>
    /// <param name="hatRecht">Berechtigungspruefung; der Aufrufer uebersetzt Tenant-Kontext und Anwender.</param>
    /// <param name="vierAugenPflicht">Erzwingt das Vier-Augen-Prinzip.</param>
    public static OssStatuswechselErgebnis WechsleGeprueft(
        OssReturn meldung,
        OssReturnStatus nach,
        string? benutzer,
        Func<string, bool> hatRecht,
        DateTime zeitpunktUtc,
        bool vierAugenPflicht = false,
        string? begruendung = null)
    {
        if (meldung is null)
        {
            throw new ArgumentNullException(nameof(meldung));
        }
        // Both null checks come before any read, so a missing delegate throws instead of being
        // logged as a refusal.
        if (hatRecht is null)
        {
            throw new ArgumentNullException(nameof(hatRecht));
        }

        OssReturnStatus von = Aktuell(meldung);
        // The same-status case succeeds before any permission check and carries no audit entry.
        if (von == nach)
        {
            return new OssStatuswechselErgebnis { Erfolgreich = true, Von = von, Nach = nach, Berechtigung = OssBerechtigungsErgebnis.Ok() };
        }

        // Permission is checked before the graph, so a user without rights is refused with that
        // reason even when the transition itself would also be invalid.
        OssBerechtigungsErgebnis rechte = OssBerechtigungsRegel.DarfStatusWechseln(
            meldung, nach, benutzer, hatRecht, vierAugenPflicht);
        if (!rechte.Erlaubt)
        {
            // The return is not modified; the refusal is logged under the period key Jahr-Qn, for
            // example 2025-Q3.
            return new OssStatuswechselErgebnis
            {
                Erfolgreich = false,
                Von = von,
                Nach = nach,
                Berechtigung = rechte,
                Protokoll = OssAuditProtokoll.Abgelehnt(
                    meldung.FirmaId, nameof(OssReturn), $"{meldung.Jahr}-Q{meldung.Quartal}", rechte, zeitpunktUtc, benutzer),
            };
        }

        if (!WechselErlaubt(von, nach))
        {
            // An invalid transition is reported as a permission-style result, so callers read
            // every refusal from one field.
            var zustand = OssBerechtigungsErgebnis.Fehlt(
                "Oss.View",
                $"Statuswechsel {von} -> {nach} ist nicht zulaessig." +
                (von is OssReturnStatus.Uebermittelt or OssReturnStatus.Bezahlt
                    ? " Eine uebermittelte Meldung bleibt unveraendert; Fehler werden ueber eine Berichtigung im Folgezeitraum korrigiert (§18j UStG)."
                    : string.Empty));
            return new OssStatuswechselErgebnis
            {
                Erfolgreich = false,
                Von = von,
                Nach = nach,
                Berechtigung = zustand,
                Protokoll = OssAuditProtokoll.Abgelehnt(
                    meldung.FirmaId, nameof(OssReturn), $"{meldung.Jahr}-Q{meldung.Quartal}", zustand, zeitpunktUtc, benutzer),
            };
        }

        // The transition was just validated, so Wechsle takes its normal path here and stamps with
        // the given UTC time.
        Wechsle(meldung, nach, benutzer, zeitpunktUtc);

        // The audit entry is built after the change, using the old status captured in von.
        return new OssStatuswechselErgebnis
        {
            Erfolgreich = true,
            Von = von,
            Nach = nach,
            Berechtigung = rechte,
            Protokoll = OssAuditProtokoll.MeldungsStatus(meldung, von, nach, zeitpunktUtc, benutzer, begruendung),
        };
    }
}

/// <summary>Ergebnis eines gesicherten Statuswechsels mit Audit-Spur.</summary>
public sealed class OssStatuswechselErgebnis
{
    public bool Erfolgreich { get; init; }

    public OssReturnStatus Von { get; init; }

    public OssReturnStatus Nach { get; init; }

    /// <summary>Berechtigungszustand; bei Erfolg <see cref="OssBerechtigungsErgebnis.Erlaubt"/>.</summary>
    public OssBerechtigungsErgebnis Berechtigung { get; init; } = OssBerechtigungsErgebnis.Ok();

    /// <summary>Audit-Eintrag -- bei abgelehnten Wechseln ebenfalls befuellt.</summary>
    public OssAuditEintrag? Protokoll { get; init; }
}
