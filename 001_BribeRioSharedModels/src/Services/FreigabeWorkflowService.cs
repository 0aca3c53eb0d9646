/*
 * Decides which approval status an incoming document moves to for each workflow action, based on
 * which review and approval stages are switched on and on the caller's rights and amount limit.
 * PruefeAktion is the single rule check. It returns whether the action is allowed, a German reason
 * when it is not, and the target status. WendeAn runs that check, writes the new status and the
 * reviewer or approver stamps into the passed BelegModel, and returns a history entry. The two
 * ZielStatus helpers and DarfBetragFreigeben are shared between these paths, so a change to them
 * affects both the check and the applied transition.
 */
using System;
using System.Linq;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Freigabe-Workflow (konfigurierbar) – fachliche Zustaende fuer Eingangsbuecher,
    /// mit Verlauf jeder Statusaenderung.
    ///
    /// Der Prueffluss:
    ///   Eingegangen → ZurPruefung → FreigabeOffen → Freigegeben → ZurZahlungGeplant,
    ///   mit RueckfrageOffen (Nachbesserung) und Abgelehnt als Nebenzweigen.
    ///
    /// Die Pruefung- und Freigabe-Stufe sind ueber <see cref="FreigabeWorkflowConfig"/> abschaltbar.
    ///
    /// Reine Regel-/Uebergangslogik OHNE Datenbank- oder UI-Bezug.
    /// </summary>
    public static class FreigabeWorkflowService
    {
        /// <summary>Status, den ein Beleg nach dem Einreichen durch einen Bearbeiter/Erfasser annimmt.</summary>
        public static FreigabeStatus ZielStatusNachEinreichen(FreigabeWorkflowConfig cfg)
        {
            // Review comes first when it is on, whether or not approval is also on; approval is
            // then reached later through ZielStatusNachPruefung.
            if (cfg.PruefungAktiv) return FreigabeStatus.ZurPruefung;
            if (cfg.FreigabeAktiv) return FreigabeStatus.FreigabeOffen;
            // Einreichen itself is rejected when both stages are off, so this branch is reached
            // only through ErneutEinreichen, which sends the document back to Eingegangen.
            return FreigabeStatus.Eingegangen; // alle Stufen aus → bleibt sofort nutzbar
        }

        /// <summary>Status nach sachlicher Pruefung (mit oder ohne Freigabe-Stufe).</summary>
        public static FreigabeStatus ZielStatusNachPruefung(FreigabeWorkflowConfig cfg)
            => cfg.FreigabeAktiv ? FreigabeStatus.FreigabeOffen : FreigabeStatus.Freigegeben;

        /// <summary>Ist Zahlung/Export zulaessig?</summary>
        public static bool IstZahlungErlaubt(FreigabeWorkflowConfig cfg, FreigabeStatus status)
            => !cfg.FreigabeAktiv
               || status == FreigabeStatus.Freigegeben
               || status == FreigabeStatus.ZurZahlungGeplant;

        /// <summary>Darf eine Person einen Bruttobetrag final freigeben? (Freigabegrenzen)</summary>
        public static bool DarfBetragFreigeben(decimal brutto, FreigabeKontext ctx, FreigabeWorkflowConfig cfg)
        {
            // Admins and owners skip both the right check and every amount limit.
            if (ctx.IstAdminOderOwner)
                return true;
            if (!ctx.HatFreigebenRecht)
                return false;

            // A user without a role, a config without Grenzen, or a role with no matching entry
            // all yield null, which means no limit; with duplicate role entries the first one
            // wins.
            var grenze = ctx.RoleId.HasValue
                ? cfg.Grenzen?.FirstOrDefault(g => g.RoleId == ctx.RoleId.Value)
                : null;

            // The limit is inclusive: with MaxBetragBrutto 5000, a gross amount of 5000.00 passes
            // and 5000.01 fails.
            return grenze is null || brutto <= grenze.MaxBetragBrutto;
        }

        // ----------------------------------------------------------------
        // Regelpruefung / Uebergang
        // ----------------------------------------------------------------

        /// <summary>
        /// Prueft, ob <paramref name="aktion"/> im aktuellen Beleg-/Nutzerkontext zulaessig ist
        /// (Aktionen nur aus den vom Workflow erlaubten Vorgaengerstatus; Vier-Augen;
        /// Freigabegrenze nach Rolle; Rueckfrage/Ablehnung nur mit Kommentar).
        /// </summary>
        public static FreigabePruefErgebnis PruefeAktion(
            FreigabeAktion aktion,
            BelegModel beleg,
            FreigabeKontext ctx,
            FreigabeWorkflowConfig cfg,
            string? kommentar)
        {
            // Cancelled and archived documents block every action, including unknown ones; the
            // result keeps the current status.
            if (beleg.IstStorniert)
                return new FreigabePruefErgebnis(false, "Beleg ist storniert.", beleg.FreigabeStatus);
            if (beleg.Archiviert)
                return new FreigabePruefErgebnis(false, "Beleg ist archiviert.", beleg.FreigabeStatus);

            var st = beleg.FreigabeStatus;
            // Whitespace-only text counts as missing, so it cannot satisfy the comment requirement
            // for Rueckfrage or Ablehnen.
            var kommentarLeer = string.IsNullOrWhiteSpace(kommentar);

            switch (aktion)
            {
                case FreigabeAktion.Einreichen:
                    // Unbehandelt is accepted as a starting point alongside Eingegangen.
                    if (st != FreigabeStatus.Eingegangen && st != FreigabeStatus.Unbehandelt)
                        return new FreigabePruefErgebnis(false, $"Einreichen ist im Status „{beleg.EffektiverStatusText}“ nicht möglich.", st);
                    // Submitting is refused rather than left as a no-op that would keep the status
                    // at Eingegangen.
                    if (!cfg.PruefungAktiv && !cfg.FreigabeAktiv)
                        return new FreigabePruefErgebnis(false, "Es ist keine Workflow-Stufe aktiviert (Einstellungen → Freigabe-Workflow).", st);
                    return new FreigabePruefErgebnis(true, null, ZielStatusNachEinreichen(cfg));

                case FreigabeAktion.SachlichGeprueft:
                    // Here the check looks only at the status; whether approval follows review is
                    // decided by ZielStatusNachPruefung through the config.
                    if (st != FreigabeStatus.ZurPruefung)
                        return new FreigabePruefErgebnis(false, "Nur Belege im Status „Zur Prüfung“ können geprüft werden.", st);
                    if (!ctx.IstAdminOderOwner && !ctx.HatPruefenRecht)
                        return new FreigabePruefErgebnis(false, "Berechtigung „Belege.Pruefen“ fehlt.", st);
                    return new FreigabePruefErgebnis(true, null, ZielStatusNachPruefung(cfg));

                case FreigabeAktion.Rueckfrage:
                    // The right needed depends on the stage the query is raised from: the review
                    // right for ZurPruefung and the approval right for FreigabeOffen.
                    if (st != FreigabeStatus.ZurPruefung && st != FreigabeStatus.FreigabeOffen)
                        return new FreigabePruefErgebnis(false, "Rückfrage ist nur aus „Zur Prüfung“ oder „Freigabe offen“ möglich.", st);
                    if (st == FreigabeStatus.ZurPruefung && !ctx.IstAdminOderOwner && !ctx.HatPruefenRecht)
                        return new FreigabePruefErgebnis(false, "Berechtigung „Belege.Pruefen“ fehlt.", st);
                    if (st == FreigabeStatus.FreigabeOffen && !ctx.IstAdminOderOwner && !ctx.HatFreigebenRecht)
                        return new FreigabePruefErgebnis(false, "Berechtigung „Belege.Freigeben“ fehlt.", st);
                    if (kommentarLeer)
                        return new FreigabePruefErgebnis(false, "Für eine Rückfrage ist ein Kommentar Pflicht.", st);
                    // A query does not clear earlier review stamps; only ErneutEinreichen does
                    // that in WendeAn.
                    return new FreigabePruefErgebnis(true, null, FreigabeStatus.RueckfrageOffen);

                case FreigabeAktion.ErneutEinreichen:
                    // No permission is checked here, so any caller may resubmit from these two
                    // states.
                    if (st != FreigabeStatus.RueckfrageOffen && st != FreigabeStatus.Abgelehnt)
                        return new FreigabePruefErgebnis(false, "Erneut einreichen ist nur aus „Rückfrage offen“ oder „Abgelehnt“ möglich.", st);
                    // The target is computed from the current config, so a stage switched on or
                    // off since the first submission takes effect here.
                    return new FreigabePruefErgebnis(true, null, ZielStatusNachEinreichen(cfg));

                case FreigabeAktion.Freigeben:
                    if (st != FreigabeStatus.FreigabeOffen)
                        return new FreigabePruefErgebnis(false, "Nur Belege im Status „Freigabe offen“ können freigegeben werden.", st);
                    // The four-eyes check runs before DarfBetragFreigeben, so it applies to admins
                    // and owners too.
                    if (cfg.VierAugenPflicht && beleg.UserId == ctx.UserId)
                        return new FreigabePruefErgebnis(false, "Vier-Augen-Prinzip: Der Erfasser darf den eigenen Beleg nicht freigeben.", st);
                    // DarfBetragFreigeben also enforces the approval right, which is why this case
                    // has no separate right check.
                    if (!DarfBetragFreigeben(beleg.Brutto, ctx, cfg))
                        return new FreigabePruefErgebnis(false, $"Ihre Freigabegrenze reicht für {beleg.Brutto:N2} € nicht aus.", st);
                    return new FreigabePruefErgebnis(true, null, FreigabeStatus.Freigegeben);

                case FreigabeAktion.Ablehnen:
                    // Rejection is only possible at the approval stage; during review, a
                    // Rueckfrage is the only way back.
                    if (st != FreigabeStatus.FreigabeOffen)
                        return new FreigabePruefErgebnis(false, "Nur Belege im Status „Freigabe offen“ können abgelehnt werden.", st);
                    if (!ctx.IstAdminOderOwner && !ctx.HatFreigebenRecht)
                        return new FreigabePruefErgebnis(false, "Berechtigung „Belege.Freigeben“ fehlt.", st);
                    if (kommentarLeer)
                        return new FreigabePruefErgebnis(false, "Für eine Ablehnung ist ein Kommentar Pflicht.", st);
                    return new FreigabePruefErgebnis(true, null, FreigabeStatus.Abgelehnt);

                case FreigabeAktion.ZurZahlungPlanen:
                    // Scheduling needs no extra right and no comment.
                    if (st != FreigabeStatus.Freigegeben)
                        return new FreigabePruefErgebnis(false, "Nur freigegebene Belege können zur Zahlung geplant werden.", st);
                    return new FreigabePruefErgebnis(true, null, FreigabeStatus.ZurZahlungGeplant);

                default:
                    // The default branch also makes WendeAn throw for unknown actions, which keeps
                    // its own switch expression below from handling anything else.
                    return new FreigabePruefErgebnis(false, "Unbekannte Aktion.", st);
            }
        }

        /// <summary>
        /// Wendet eine zulaessige Aktion an (mutiert den uebergebenen <see cref="BelegModel"/>
        /// und liefert den Verlaufseintrag). Wirft <see cref="InvalidOperationException"/>,
        /// wenn die Aktion unzulaessig ist.
        /// </summary>
        public static FreigabeVerlaufModel WendeAn(
            FreigabeAktion aktion,
            BelegModel beleg,
            FreigabeKontext ctx,
            FreigabeWorkflowConfig cfg,
            string? kommentar,
            DateTime jetztUtc)
        {
            // All rules come from PruefeAktion, so the applied transition can never differ from
            // the one reported to the UI.
            var ergebnis = PruefeAktion(aktion, beleg, ctx, cfg, kommentar);
            if (!ergebnis.Erlaubt)
                throw new InvalidOperationException(ergebnis.Grund);

            // The old status has to be read before it is overwritten, because it is needed for
            // VonStatus in the history entry.
            var von = beleg.FreigabeStatus;
            beleg.FreigabeStatus = ergebnis.NeuerStatus;

            // Only these three actions change the stamp fields; every other allowed action changes
            // just FreigabeStatus.
            switch (aktion)
            {
                case FreigabeAktion.SachlichGeprueft:
                    beleg.GeprueftVon = ctx.UserId;
                    beleg.GeprueftVonName = ctx.UserName;
                    beleg.GeprueftAm = jetztUtc;
                    break;
                case FreigabeAktion.Freigeben:
                    beleg.FreigegebenVon = ctx.UserId;
                    beleg.FreigegebenVonName = ctx.UserName;
                    beleg.FreigegebenAm = jetztUtc;
                    break;
                case FreigabeAktion.ErneutEinreichen:
                    // Wird der Beleg nach Rueckfrage/Abgelehnt erneut eingereicht, verfaellt die
                    // bisherige Pruefung/Freigabe.
                    beleg.GeprueftVon = null;
                    beleg.GeprueftVonName = null;
                    beleg.GeprueftAm = null;
                    beleg.FreigegebenVon = null;
                    beleg.FreigegebenVonName = null;
                    beleg.FreigegebenAm = null;
                    break;
            }

            // The catch-all arm maps to ZurZahlungGeplant; since unknown actions throw earlier,
            // only ZurZahlungPlanen reaches it. A missing user name is stored as an empty string,
            // and the comment is trimmed, with blank text stored as null.
            return new FreigabeVerlaufModel
            {
                EingangbuchId = beleg.Id,
                FirmaId = beleg.FirmaId,
                Aktion = aktion switch
                {
                    FreigabeAktion.Einreichen => FreigabeVerlaufAktion.Eingereicht,
                    FreigabeAktion.SachlichGeprueft => FreigabeVerlaufAktion.Geprueft,
                    FreigabeAktion.Rueckfrage => FreigabeVerlaufAktion.Rueckfrage,
                    FreigabeAktion.ErneutEinreichen => FreigabeVerlaufAktion.ErneutEingereicht,
                    FreigabeAktion.Freigeben => FreigabeVerlaufAktion.Freigegeben,
                    FreigabeAktion.Ablehnen => FreigabeVerlaufAktion.Abgelehnt,
                    _ => FreigabeVerlaufAktion.ZurZahlungGeplant
                },
                VonStatus = von,
                NachStatus = beleg.FreigabeStatus,
                UserId = ctx.UserId,
                UserName = ctx.UserName ?? "",
                Kommentar = string.IsNullOrWhiteSpace(kommentar) ? null : kommentar!.Trim(),
                ErstelltAm = jetztUtc
            };
        }
    }
}
