using System;
using System.Collections.Generic;

namespace BribeRio.Database.Analyse.Ki
{
    /// <summary>Entwurf fuer eine ausgehende E-Mail, Betreff/Text sind Vorschlaege.</summary>
    public sealed class AnalyseKiEmailEntwurf
    {
        public int? KundeId { get; init; }
        public int? BelegId { get; init; }
        public string Empfaenger { get; init; } = "";
        public string Betreff { get; init; } = "";
        public string Text { get; init; } = "";
        public string Tonalitaet { get; init; } = "freundlich";
        /// <summary>Nur Vorschlaege fuer Dateinamen - die Audit-Datei speichert keine Anhanginhalte.</summary>
        public IReadOnlyList<string> AnhangVorschlaege { get; init; } = Array.Empty<string>();
    }

    /// <summary>Entwurf fuer einen Kalender- oder Aufgabeneintrag.</summary>
    public sealed class AnalyseKiTerminEntwurf
    {
        public string Titel { get; init; } = "";
        public string Beschreibung { get; init; } = "";
        public DateTime Start { get; init; }
        public DateTime Ende { get; init; }
        public bool Ganztaegig { get; init; }
        public bool IstAufgabe { get; init; }
        public string Prioritaet { get; init; } = "normal";
        public string? Verantwortlicher { get; init; }
        public int? KundeId { get; init; }
        public int? DokumentId { get; init; }
    }

    public sealed class AnalyseKiBestellPositionEntwurf
    {
        public int ProduktId { get; init; }
        public string ArtikelNr { get; init; } = "";
        public string Bezeichnung { get; init; } = "";
        public decimal Menge { get; init; }
        public decimal EkPreisNetto { get; init; }
    }

    /// <summary>Vorschlag fuer eine Lieferanten-Differenzbestellung.</summary>
    public sealed class AnalyseKiBestellungEntwurf
    {
        public int LieferantId { get; init; }
        public string LieferantName { get; init; } = "";
        /// <summary>Parameter-Auszug fuer die Uebersicht.</summary>
        public string Quelle { get; init; } = "";
        public IReadOnlyList<AnalyseKiBestellPositionEntwurf> Positionen { get; init; }
            = Array.Empty<AnalyseKiBestellPositionEntwurf>();
    }

    public sealed class AnalyseKiUmbuchungEntwurf
    {
        public int ProduktId { get; init; }
        public string ProduktName { get; init; } = "";
        public decimal Menge { get; init; }
        public int VonLagerOrtId { get; init; }
        public string VonLagerOrt { get; init; } = "";
        public int NachLagerOrtId { get; init; }
        public string NachLagerOrt { get; init; } = "";
    }

    /// <summary>
    /// Ein geplanter, aber noch nicht ausgefuehrter Geschaeftsvorgang. Erst eine ausdrueckliche
    /// Bestaetigung des Nutzers laesst ihn zur Tat werden.
    /// </summary>
    public sealed class AnalyseKiEntwurf
    {
        /// <summary>
        /// Compact 32-character hex form with no hyphens. Ids are matched in Finden by exact string
        /// comparison.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString("N");
        public AnalyseKiEntwurfTyp Typ { get; init; }
        public string Titel { get; init; } = "";
        public string Zusammenfassung { get; init; } = "";
        /// <summary>Anzeige-Zeilen fuer die Vorschau.</summary>
        public IReadOnlyList<KeyValuePair<string, string>> Zeilen { get; init; }
            = Array.Empty<KeyValuePair<string, string>>();
        /// <summary>
        /// Local time, not UTC. The audit file also writes local time.
        /// </summary>
        public DateTime ErstelltAm { get; init; } = DateTime.Now;
        /// <summary>
        /// Only AnalyseKiEntwurfVerwaltung changes this, and only away from Offen: to Bestaetigt
        /// after a successful action, or to Verworfen.
        /// </summary>
        public AnalyseKiEntwurfStatus Status { get; set; } = AnalyseKiEntwurfStatus.Offen;

        /// <summary>
        /// Only the payload that matches Typ is read, and it is dereferenced without a null check.
        /// A draft whose matching payload is null fails on confirmation.
        /// </summary>
        public AnalyseKiEmailEntwurf? Email { get; init; }
        /// <summary>
        /// Used for both Typ.Termin and Typ.Aufgabe. IstAufgabe tells the two apart.
        /// </summary>
        public AnalyseKiTerminEntwurf? Termin { get; init; }
        public AnalyseKiBestellungEntwurf? Bestellung { get; init; }
        public AnalyseKiUmbuchungEntwurf? Umbuchung { get; init; }
        public AnalyseKiBelegEntwurf? Beleg { get; init; }

        /// <summary>Zählt jede Änderung; Bestätigen, Verwerfen und Ersetzen verlangen die erwartete Version.</summary>
        public long Version { get; set; }
        public DateTimeOffset GeaendertAm { get; set; }
        /// <summary>Meldung der letzten Ausführung; null, solange keine begonnen wurde.</summary>
        public string? Ergebnis { get; set; }
    }
}
