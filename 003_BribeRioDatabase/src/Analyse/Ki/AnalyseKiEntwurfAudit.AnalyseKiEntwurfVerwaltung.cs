/*
 * Keeps the drafts created in one session and moves each one from open to confirmed or discarded.
 * Anlegen appends a draft and logs it. BestaetigenAsync picks an action by draft type and marks
 * the draft confirmed only when that action returns no error. Verwerfen marks a draft discarded
 * without calling any action. The optional audit writer gets an entry for each creation,
 * confirmation, failed confirmation and discard. This class only ever appends to the list, so an
 * index taken from Anzahl stays valid for NeueSeit for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.Analyse.Ki
{
    /// <summary>
    /// Haelt die offenen Entwuerfe einer Sitzung und fuehrt sie auf Bestaetigung aus.
    /// </summary>
    public sealed class AnalyseKiEntwurfVerwaltung
    {
        /// <summary>
        /// Null when the environment has no action layer; BestaetigenAsync then returns a message
        /// before it touches the draft.
        /// </summary>
        private readonly IAnalyseKiEntwurfAktionen? _aktionen;
        /// <summary>
        /// Optional; each audit write is skipped when it is null, and status changes still happen.
        /// </summary>
        private readonly AnalyseKiEntwurfAudit? _audit;
        /// <summary>
        /// Append-only in this class, so a draft's position is its creation order, which NeueSeit
        /// relies on.
        /// </summary>
        private readonly List<AnalyseKiEntwurf> _entwuerfe = new();

        public AnalyseKiEntwurfVerwaltung(IAnalyseKiEntwurfAktionen? aktionen, AnalyseKiEntwurfAudit? audit)
        {
            _aktionen = aktionen;
            _audit = audit;
        }

        /// <summary>
        /// Ob eine Ausfuehrungsschicht vorhanden ist. Ohne sie wuerde jede Bestaetigung nur
        /// "nicht verfuegbar" melden.
        /// </summary>
        public bool HatAktionen => _aktionen != null;

        /// <summary>
        /// Returns the live list itself, not a copy, so callers see drafts added later.
        /// </summary>
        public IReadOnlyList<AnalyseKiEntwurf> Alle => _entwuerfe;

        /// <summary>Die ab dem angegebenen Index angelegten Entwuerfe.</summary>
        public IReadOnlyList<AnalyseKiEntwurf> NeueSeit(int index)
        {
            // A caller remembers Anzahl before a step and passes it here to get only the drafts
            // made since. With 5 drafts and index 3, it returns drafts 3 and 4. An index at or
            // past the end gives an empty array, and a negative index makes Skip return every
            // draft.
            return index < _entwuerfe.Count ? _entwuerfe.Skip(index).ToList() : Array.Empty<AnalyseKiEntwurf>();
        }

        public int Anzahl => _entwuerfe.Count;

        public AnalyseKiEntwurf Anlegen(AnalyseKiEntwurf entwurf)
        {
            _entwuerfe.Add(entwurf);
            // The status is not set here; the draft keeps whatever status the caller gave it.
            _audit?.Schreibe(entwurf, "erstellt");
            return entwurf;
        }

        /// <summary>
        /// Linear, case-sensitive search on the id; with duplicate ids the earliest draft is found.
        /// </summary>
        public AnalyseKiEntwurf? Finden(string id) =>
            _entwuerfe.FirstOrDefault(e => e.Id == id);

        /// <summary>
        /// Fuehrt den Entwurf aus. Liefert null bei Erfolg, sonst eine lesbare Meldung - ein
        /// fehlgeschlagener Entwurf bleibt offen (erneuter Versuch nach Korrektur moeglich).
        /// </summary>
        public async Task<string?> BestaetigenAsync(string id, CancellationToken ct)
        {
            var e = Finden(id);
            // The checks run in this order: missing draft, then status not open, then no action
            // layer. A draft that is already confirmed therefore reports its status even where no
            // actions exist.
            if (e == null) return "Entwurf nicht (mehr) vorhanden.";
            if (e.Status != AnalyseKiEntwurfStatus.Offen)
                return $"Entwurf wurde bereits {(e.Status == AnalyseKiEntwurfStatus.Bestaetigt ? "bestätigt" : "verworfen")}.";
            if (_aktionen == null) return "Entwurfs-Aktionen sind in dieser Umgebung nicht verfuegbar.";

            // Each type passes the payload property that belongs to it, and the null-forgiving
            // operator assumes the creator filled it. Aufgabe uses the appointment action and
            // reads Termin. An unknown type yields an error text, so the draft stays open.
            string? fehler = e.Typ switch
            {
                AnalyseKiEntwurfTyp.Email      => await _aktionen.EmailEntwurfOeffnenAsync(e.Email!, ct),
                AnalyseKiEntwurfTyp.Termin     => await _aktionen.TerminAnlegenAsync(e.Termin!, ct),
                AnalyseKiEntwurfTyp.Aufgabe    => await _aktionen.TerminAnlegenAsync(e.Termin!, ct),
                AnalyseKiEntwurfTyp.Bestellung => await _aktionen.BestellungAlsEntwurfAnlegenAsync(e.Bestellung!, ct),
                AnalyseKiEntwurfTyp.Umbuchung  => await _aktionen.UmbuchungDialogOeffnenAsync(e.Umbuchung!, ct),
                AnalyseKiEntwurfTyp.Beleg      => await _aktionen.BelegEntwurfOeffnenAsync(e.Beleg!, ct),
                _ => "Unbekannter Entwurfstyp.",
            };

            // Only a null result changes the status. On an error the draft stays open and the
            // error text goes into the audit entry.
            if (fehler == null)
            {
                e.Status = AnalyseKiEntwurfStatus.Bestaetigt;
                _audit?.Schreibe(e, "bestaetigt");
            }
            else
            {
                _audit?.Schreibe(e, "fehler", fehler);
            }
            return fehler;
        }

        /// <summary>
        /// Returns null on success, otherwise a message. Unlike confirming, discarding needs no
        /// action layer, and only an open draft can be discarded.
        /// </summary>
        public string? Verwerfen(string id)
        {
            var e = Finden(id);
            if (e == null) return "Entwurf nicht (mehr) vorhanden.";
            if (e.Status != AnalyseKiEntwurfStatus.Offen)
                return "Entwurf ist nicht mehr offen.";
            e.Status = AnalyseKiEntwurfStatus.Verworfen;
            _audit?.Schreibe(e, "verworfen");
            return null;
        }
    }
}
