/*
 * Keeps AI-generated drafts of the analysis and moves each one through the states open, running,
 * confirmed, unclear or discarded. It works either on a plain in-memory list or, when one is
 * passed in, through an AnalyseKiEntwurfAblage store. In store mode every change happens inside a
 * Bearbeite callback that finds the entry with GleicheId and checks the caller's expected version
 * and status with Aenderungsfehler. The callback then raises the version and returns a copy, so
 * callers never hold the stored instance. Confirming uses two store steps around the external
 * action: the draft is first claimed as running, and the outcome is recorded only if that claim is
 * still unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.Database.Analyse.Ki
{
    /// <summary>
    /// KI-Entwürfe der Analyse, im Speicher oder in einer Ablage. Die Ausführung mit Ablage ist ein
    /// zweiphasiges Verfahren: Vor Beginn wird ein `ausfuehrung_laeuft` gespeichert, danach das
    /// Ergebnis. Lässt sich das Ergebnis nicht sicher speichern, bleibt der Entwurf im nachprüfbaren Zwischenzustand.
    /// </summary>
    public sealed class AnalyseKiEntwurfVerwaltung
    {
        /// <summary>
        /// Performs the real actions. When null, drafts can still be listed, created, updated and
        /// discarded, but confirming returns a message and runs nothing.
        /// </summary>
        private readonly IAnalyseKiEntwurfAktionen _aktionen;
        private readonly AnalyseKiEntwurfAudit _audit;
        /// <summary>
        /// Chooses the mode of every method: null means the in-memory list below is used, otherwise
        /// every read and change goes through this store.
        /// </summary>
        private readonly AnalyseKiEntwurfAblage _ablage;
        /// <summary>
        /// Optional callback run around reads and inside store steps. Its result is ignored, so it
        /// can only stop an operation by throwing.
        /// </summary>
        private readonly Action _kontextPruefen;
        /// <summary>
        /// Used only when no store is given. It holds the caller's own instances, which are changed
        /// in place.
        /// </summary>
        private readonly List<AnalyseKiEntwurf> _entwuerfe = new List<AnalyseKiEntwurf>();

        public AnalyseKiEntwurfVerwaltung(
            IAnalyseKiEntwurfAktionen aktionen,
            AnalyseKiEntwurfAudit audit,
            AnalyseKiEntwurfAblage ablage = null,
            Action kontextPruefen = null)
        {
            _aktionen = aktionen;
            _audit = audit;
            _ablage = ablage;
            _kontextPruefen = kontextPruefen;
        }

        /// <summary>True, wenn Entwürfe tatsächlich ausgeführt werden können (nicht reiner Anzeigezustand).</summary>
        public bool HatAktionen => _aktionen != null;

        public IReadOnlyList<AnalyseKiEntwurf> Alle
        {
            get
            {
                // The check runs on both sides of the read, so a list is returned only if the
                // check still passes after reading. In store mode the list comes from the store;
                // otherwise it is the live internal list.
                _kontextPruefen?.Invoke();
                var ergebnis = _ablage?.Alle() ?? _entwuerfe;
                _kontextPruefen?.Invoke();
                return ergebnis;
            }
        }

        public IReadOnlyList<AnalyseKiEntwurf> NeueSeit(int index)
        {
            // Example: with five drafts and index 3, the fourth and fifth are returned. An index
            // at or beyond the count gives an empty list, and a negative index gives all drafts.
            var liste = Alle;
            return liste.Skip(index).ToList();
        }

        /// <summary>
        /// Reads the whole list through Alle each time, including both context checks.
        /// </summary>
        public int Anzahl => Alle.Count;

        /// <summary>Speichert einen neuen Entwurf. Bei einer ungültigen Eingabe wird keine Teilablage geschrieben.</summary>
        public AnalyseKiEntwurf Anlegen(AnalyseKiEntwurf entwurf)
        {
            _kontextPruefen?.Invoke();
            if (_ablage != null)
            {
                // Validation and the fingerprint are done before the store step, so an input
                // rejected here leaves the store untouched.
                AnalyseKiEntwurfAblage.PruefeEntwurf(entwurf);
                var fingerabdruck = AnalyseKiEntwurfAblage.Fingerabdruck(entwurf);
                var angelegt = false;
                var gespeichert = _ablage.Bearbeite(eintraege =>
                {
                    _kontextPruefen?.Invoke();
                    // Creating again with an existing ID is repeatable. If the fingerprint taken
                    // at creation matches, a copy of the stored draft comes back with the false
                    // flag. Different content throws, and nothing is added.
                    var vorhanden = eintraege.FirstOrDefault(e => AnalyseKiEntwurfAblage.GleicheId(e.Entwurf.Id, entwurf.Id));
                    if (vorhanden != null)
                    {
                        if (vorhanden.AnlageFingerabdruck != fingerabdruck)
                        {
                            throw new InvalidOperationException("Die Entwurfs-ID wurde bereits für einen anderen Inhalt verwendet.");
                        }
                        return (AnalyseKiEntwurfAblage.Kopie(vorhanden.Entwurf), false);
                    }
                    // The stored ID is the input ID parsed as a Guid and written as 32 hex digits
                    // without hyphens, so Guid.Parse throws on any other ID. The input's version,
                    // status, timestamp and result are replaced by 1, Offen, now and null.
                    var neu = AnalyseKiEntwurfAblage.Kopie(entwurf, Guid.Parse(entwurf.Id).ToString("N"));
                    neu.Version = 1;
                    neu.Status = AnalyseKiEntwurfStatus.Offen;
                    neu.GeaendertAm = DateTimeOffset.UtcNow;
                    neu.Ergebnis = null;
                    eintraege.Add(new AnalyseKiEntwurfAblage.Eintrag { Entwurf = neu, AnlageFingerabdruck = fingerabdruck });
                    angelegt = true;
                    return (AnalyseKiEntwurfAblage.Kopie(neu), true);
                });
                _kontextPruefen?.Invoke();
                // The flag is set only inside the callback, so re-creating an existing draft
                // writes no second audit entry.
                if (angelegt)
                {
                    _audit?.Schreibe(gespeichert, "erstellt", null);
                }
                return gespeichert;
            }
            // Without a store, the input instance itself is appended and returned, with no ID
            // check and no reset of its fields.
            _entwuerfe.Add(entwurf);
            _audit?.Schreibe(entwurf, "erstellt", null);
            return entwurf;
        }

        /// <summary>
        /// Without a store, IDs are compared with plain string equality; with a store, GleicheId
        /// decides, matching how stored entries are looked up elsewhere.
        /// </summary>
        public AnalyseKiEntwurf Finden(string id) =>
            Alle.FirstOrDefault(e => _ablage == null ? e.Id == id : AnalyseKiEntwurfAblage.GleicheId(e.Id, id));

        /// <summary>
        /// Ersetzt einen offenen Entwurf in der erwarteten Version durch einen neuen Inhalt.
        /// Der Ersatz erhält die ID und das Erstellungsdatum des alten Entwurfs und die nächste Version.
        /// </summary>
        public AnalyseKiEntwurf Aktualisieren(AnalyseKiEntwurf ersatz, long erwarteteVersion)
        {
            _kontextPruefen?.Invoke();
            // The replacement is validated before either branch, so a rejected input changes
            // neither list nor store.
            AnalyseKiEntwurfAblage.PruefeEntwurf(ersatz);
            AnalyseKiEntwurf gespeichert;
            if (_ablage == null)
            {
                // If the ID is not found, alt is null and Kopie throws through Aenderungsfehler
                // before the list is indexed with -1.
                var index = _entwuerfe.FindIndex(e => e.Id == ersatz.Id);
                var alt = index >= 0 ? _entwuerfe[index] : null;
                gespeichert = Kopie(alt, ersatz, erwarteteVersion);
                _entwuerfe[index] = gespeichert;
            }
            else
            {
                gespeichert = _ablage.Bearbeite(eintraege =>
                {
                    var eintrag = eintraege.FirstOrDefault(e => AnalyseKiEntwurfAblage.GleicheId(e.Entwurf.Id, ersatz.Id));
                    var alt = eintrag?.Entwurf;
                    var neu = Kopie(alt, ersatz, erwarteteVersion);
                    // A missing entry gives a null alt, and Kopie throws before eintrag is
                    // dereferenced, so the callback ends with an exception.
                    eintrag.Entwurf = neu;
                    return (AnalyseKiEntwurfAblage.Kopie(neu), true);
                });
            }
            _kontextPruefen?.Invoke();
            _audit?.Schreibe(gespeichert, "geaendert", null);
            return gespeichert;
        }

        /// <summary>
        /// Example: an open draft at version 3, updated with expected version 3, gives a copy of
        /// the replacement with the old ID and creation time, version 4, status Offen and no
        /// result. Expected version 2 throws the changed-version message instead.
        /// </summary>
        private AnalyseKiEntwurf Kopie(AnalyseKiEntwurf alt, AnalyseKiEntwurf ersatz, long erwarteteVersion)
        {
            _kontextPruefen?.Invoke();
            var fehler = Aenderungsfehler(alt, erwarteteVersion);
            if (fehler != null)
            {
                throw new InvalidOperationException(fehler);
            }
            var neu = AnalyseKiEntwurfAblage.Kopie(ersatz, alt.Id, alt.ErstelltAm);
            neu.Status = AnalyseKiEntwurfStatus.Offen;
            neu.Version = alt.Version + 1;
            neu.GeaendertAm = DateTimeOffset.UtcNow;
            neu.Ergebnis = null;
            return neu;
        }

        /// <summary>Beansprucht den Entwurf in der erwarteten Version, speichert den laufenden Zustand und führt ihn danach aus.</summary>
        public async System.Threading.Tasks.Task<string> BestaetigenAsync(string id, long erwarteteVersion, System.Threading.CancellationToken ct)
        {
            _kontextPruefen?.Invoke();
            ct.ThrowIfCancellationRequested();
            if (_ablage == null)
            {
                // Without a store, version and status are checked first. Only a clean result falls
                // through to the unversioned overload, which performs the action.
                return Aenderungsfehler(Finden(id), erwarteteVersion) switch
                {
                    { } fehler => fehler,
                    null => await BestaetigenAsync(id, ct),
                };
            }
            var (beansprucht, meldung) = _ablage.Bearbeite<(AnalyseKiEntwurf, string)>(eintraege =>
            {
                _kontextPruefen?.Invoke();
                // Cancellation requested before or during the claim throws out of the method, and
                // the action is not started.
                ct.ThrowIfCancellationRequested();
                var entwurf = eintraege.FirstOrDefault(e => AnalyseKiEntwurfAblage.GleicheId(e.Entwurf.Id, id))?.Entwurf;
                var vorab = Aenderungsfehler(entwurf, erwarteteVersion);
                if (vorab != null)
                {
                    return ((null, vorab), false);
                }
                // The version check comes before the check for missing actions, so a stale version
                // is reported first.
                if (_aktionen == null)
                {
                    return ((null, "Entwurfs-Aktionen sind in dieser Umgebung nicht verfügbar."), false);
                }
                // Claiming raises the version, for example from 2 to 3, and stores the running
                // status with a warning text. An interrupted run is then left in a state that
                // Aenderungsfehler refuses to confirm, update or discard again.
                entwurf.Version++;
                entwurf.Status = AnalyseKiEntwurfStatus.AusfuehrungLaeuft;
                entwurf.GeaendertAm = DateTimeOffset.UtcNow;
                entwurf.Ergebnis = "Die Ausführung wurde begonnen; ihr Ergebnis ist noch nicht bestätigt. Nach einem Abbruch den tatsächlichen Vorgang prüfen, nicht erneut ausführen.";
                return ((AnalyseKiEntwurfAblage.Kopie(entwurf), null), true);
            });
            _kontextPruefen?.Invoke();
            if (beansprucht == null)
            {
                return meldung;
            }

            string aktionsfehler;
            try
            {
                // The action runs outside any store step, on the returned copy. Cancellation and
                // any other exception become a failure text instead of leaving the method.
                aktionsfehler = await AusfuehrenAsync(beansprucht, ct);
            }
            catch (OperationCanceledException)
            {
                aktionsfehler = "Die Ausführung wurde unterbrochen.";
            }
            catch (Exception ex)
            {
                aktionsfehler = ex.Message;
            }

            // Any failure text, including the message for an unknown type, is recorded as an
            // unclear outcome rather than a plain failure.
            var endmeldung = aktionsfehler == null
                ? Erfolgstext(beansprucht.Typ)
                : "Ausführungsergebnis unklar. Der Vorgang wurde möglicherweise bereits übernommen. Vor weiteren Schritten im zuständigen Modul prüfen. " + aktionsfehler;
            try
            {
                var gespeichert = _ablage.Bearbeite(eintraege =>
                {
                    // The outcome is recorded only if the entry is still running at the claimed
                    // version. Any other change throws, and the catch below turns that into the
                    // not-stored message. Example: claimed at 3, recorded as 4 with Bestaetigt or
                    // Unklar.
                    var eintrag = eintraege.FirstOrDefault(e => AnalyseKiEntwurfAblage.GleicheId(e.Entwurf.Id, id))?.Entwurf;
                    if (eintrag == null ||
                        eintrag.Status != AnalyseKiEntwurfStatus.AusfuehrungLaeuft ||
                        eintrag.Version != beansprucht.Version)
                    {
                        throw new InvalidOperationException("Der gespeicherte Ausführungsanspruch hat sich geändert. Vorgang vor weiteren Schritten prüfen.");
                    }
                    eintrag.Version++;
                    eintrag.Status = aktionsfehler == null ? AnalyseKiEntwurfStatus.Bestaetigt : AnalyseKiEntwurfStatus.Unklar;
                    eintrag.GeaendertAm = DateTimeOffset.UtcNow;
                    eintrag.Ergebnis = endmeldung;
                    return (AnalyseKiEntwurfAblage.Kopie(eintrag), true);
                });
                _audit?.Schreibe(gespeichert, aktionsfehler == null ? "bestaetigt" : "unklar", endmeldung);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or OverflowException)
            {
                return "Das Ausführungsergebnis konnte nicht sicher gespeichert werden. Nicht erneut ausführen; den tatsächlichen Vorgang prüfen. " + ex.Message;
            }
            // Success returns null; an action failure returns the unclear-outcome text.
            return aktionsfehler == null ? null : endmeldung;
        }

        /// <summary>Verwirft einen offenen Entwurf in der erwarteten Version. Ein laufender oder unklarer Zustand wird nicht verworfen.</summary>
        public string Verwerfen(string id, long erwarteteVersion)
        {
            _kontextPruefen?.Invoke();
            if (_ablage == null)
            {
                // Without a store, the version is checked here, and the unversioned overload then
                // does the discard.
                return Aenderungsfehler(Finden(id), erwarteteVersion) ?? Verwerfen(id);
            }
            var (entwurf, fehler) = _ablage.Bearbeite<(AnalyseKiEntwurf, string)>(eintraege =>
            {
                _kontextPruefen?.Invoke();
                var e = eintraege.FirstOrDefault(x => AnalyseKiEntwurfAblage.GleicheId(x.Entwurf.Id, id))?.Entwurf;
                var meldung = Aenderungsfehler(e, erwarteteVersion);
                if (meldung != null)
                {
                    return ((null, meldung), false);
                }
                // Discarding raises the version and records Verworfen with a fixed result text.
                // Running or unclear drafts never get here, because Aenderungsfehler already
                // returned a message.
                e.Version++;
                e.Status = AnalyseKiEntwurfStatus.Verworfen;
                e.GeaendertAm = DateTimeOffset.UtcNow;
                e.Ergebnis = "Entwurf verworfen; es wurde keine Aktion ausgeführt.";
                return ((AnalyseKiEntwurfAblage.Kopie(e), null), true);
            });
            _kontextPruefen?.Invoke();
            // The draft is null exactly when a check message was returned, so only real discards
            // are audited.
            if (entwurf != null)
            {
                _audit?.Schreibe(entwurf, "verworfen", null);
            }
            return fehler;
        }

        private static string Aenderungsfehler(AnalyseKiEntwurf entwurf, long version)
        {
            // The checks run in this order: missing, then version, then status. Example: a draft
            // at version 2 in state Unklar gives the running-or-unclear message when asked with 2,
            // but the changed-version message when asked with 1. Expected versions below 1 are
            // always refused.
            if (entwurf == null)
            {
                return "Entwurf nicht (mehr) vorhanden.";
            }
            if (entwurf.Version != version || version < 1)
            {
                return "Der Entwurf wurde inzwischen geändert. Die aktuelle Version erneut prüfen.";
            }
            return entwurf.Status switch
            {
                AnalyseKiEntwurfStatus.Offen => null,
                AnalyseKiEntwurfStatus.AusfuehrungLaeuft or AnalyseKiEntwurfStatus.Unklar =>
                    "Die Ausführung läuft oder ihr Ergebnis ist unklar. Den tatsächlichen Vorgang prüfen; nicht erneut ausführen.",
                _ => "Entwurf ist nicht mehr offen.",
            };
        }

        /// <summary>
        /// Termin and Aufgabe share the same action but get different success texts; any other type
        /// gets the generic text.
        /// </summary>
        private static string Erfolgstext(AnalyseKiEntwurfTyp typ) => typ switch
        {
            AnalyseKiEntwurfTyp.Email => "E-Mail-Editor mit dem Entwurf geöffnet. Es wurde keine E-Mail gesendet.",
            AnalyseKiEntwurfTyp.Termin => "Termin im Kalender angelegt.",
            AnalyseKiEntwurfTyp.Aufgabe => "Aufgabe im Kalender angelegt.",
            AnalyseKiEntwurfTyp.Bestellung => "Einkaufsbestellung mit Status Entwurf angelegt. Es wurde keine Bestellung versendet.",
            AnalyseKiEntwurfTyp.Umbuchung => "Lager-Dialog geöffnet. Es wurde keine Umbuchung gebucht.",
            AnalyseKiEntwurfTyp.Beleg => "Beleg-Editor mit dem Entwurf geöffnet. Es wurde kein Beleg gespeichert.",
            _ => "Aktion abgeschlossen.",
        };

        private System.Threading.Tasks.Task<string> AusfuehrenAsync(AnalyseKiEntwurf e, System.Threading.CancellationToken ct)
        {
            _kontextPruefen?.Invoke();
            // An unknown type yields a message instead of throwing, so callers treat it as a
            // failure. _aktionen must be non-null here, and both confirm paths check that
            // beforehand.
            return e.Typ switch
            {
                AnalyseKiEntwurfTyp.Email => _aktionen.EmailEntwurfOeffnenAsync(e.Email, ct),
                AnalyseKiEntwurfTyp.Termin or AnalyseKiEntwurfTyp.Aufgabe => _aktionen.TerminAnlegenAsync(e.Termin, ct),
                AnalyseKiEntwurfTyp.Bestellung => _aktionen.BestellungAlsEntwurfAnlegenAsync(e.Bestellung, ct),
                AnalyseKiEntwurfTyp.Umbuchung => _aktionen.UmbuchungDialogOeffnenAsync(e.Umbuchung, ct),
                AnalyseKiEntwurfTyp.Beleg => _aktionen.BelegEntwurfOeffnenAsync(e.Beleg, ct),
                _ => System.Threading.Tasks.Task.FromResult<string>("Unbekannter Entwurfstyp."),
            };
        }

        /// <summary>Führt den Entwurf mit seinen belegten Werten aus. Rückgabe ist eine Fehlermeldung oder null bei Erfolg.</summary>
        public async System.Threading.Tasks.Task<string> BestaetigenAsync(string id, System.Threading.CancellationToken ct)
        {
            var e = Finden(id);
            if (e == null)
            {
                return "Entwurf nicht (mehr) vorhanden.";
            }
            if (_ablage != null)
            {
                // With a store, the version just read becomes the expected version, so a change
                // between this read and the claim is reported rather than overwritten.
                return await BestaetigenAsync(id, e.Version, ct);
            }
            if (e.Status != AnalyseKiEntwurfStatus.Offen)
            {
                // Every non-open state other than Bestaetigt is reported as discarded here.
                return "Entwurf wurde bereits " + (e.Status == AnalyseKiEntwurfStatus.Bestaetigt ? "bestätigt" : "verworfen") + ".";
            }
            if (_aktionen == null)
            {
                return "Entwurfs-Aktionen sind in dieser Umgebung nicht verfuegbar.";
            }

            // In-memory mode has no running state. Exceptions from the action propagate, and a
            // returned failure leaves the draft open for another attempt, with a fehler audit
            // entry.
            var fehler = await AusfuehrenAsync(e, ct);
            if (fehler == null)
            {
                e.Status = AnalyseKiEntwurfStatus.Bestaetigt;
                _audit?.Schreibe(e, "bestaetigt", null);
            }
            else
            {
                _audit?.Schreibe(e, "fehler", fehler);
            }
            return fehler;
        }

        /// <summary>Verwirft einen Entwurf ohne Versionsangabe; mit Ablage wird die aktuelle Version verwendet.</summary>
        public string Verwerfen(string id)
        {
            var e = Finden(id);
            if (e == null)
            {
                return "Entwurf nicht (mehr) vorhanden.";
            }
            if (_ablage != null)
            {
                // Like the confirm overload, the store path reuses the version just read and then
                // runs the versioned checks.
                return Verwerfen(id, e.Version);
            }
            if (e.Status != AnalyseKiEntwurfStatus.Offen)
            {
                return "Entwurf ist nicht mehr offen.";
            }
            // In memory, the caller's instance is changed in place without a version bump.
            e.Status = AnalyseKiEntwurfStatus.Verworfen;
            _audit?.Schreibe(e, "verworfen", null);
            return null;
        }
    }
}
