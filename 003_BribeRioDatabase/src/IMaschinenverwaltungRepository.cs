using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;

namespace BribeRio.Database;

/// <summary>
/// Data-access contract for the equipment module, covering machines, categories, maintenance tasks
/// and dates, templates, repair orders with their job cards and sub-tables, materials, spare parts,
/// documents, history, custom object fields, work plans, operations and terminal activity times.
/// </summary>
public interface IMaschinenverwaltungRepository
{
    // Maschinen
    Task<ObservableCollection<Maschine>> GetMaschinenAsync();
    /// <summary>
    /// Returns a single machine by its key; the contract itself does not say what comes back when
    /// the id does not exist.
    /// </summary>
    Task<Maschine> GetMaschineByIdAsync(int id);
    /// <summary>
    /// Globale Volltextsuche im Geräte-Modul. Wird vom Modul-Search-
    /// Fenster aufgerufen, wenn der Nutzer keine Spezial-Suche nutzt.
    /// Durchsucht Bezeichnung/Inventarnummer/Kategorie/Standort.
    /// </summary>
    Task<IReadOnlyList<Maschine>> SucheMaschinenAsync(string suchtext, int limit = 20);
    /// <summary>
    /// Returns the stored machine, so callers should use the returned instance rather than the one
    /// they passed in, for example to pick up a key assigned on insert.
    /// </summary>
    Task<Maschine> AddMaschineAsync(Maschine m);
    /// <summary>
    /// Returns the machine as stored after the update; callers replace their copy with the result.
    /// </summary>
    Task<Maschine> UpdateMaschineAsync(Maschine m);
    /// <summary>
    /// Deletes by key only; this contract does not say how linked tasks, dates, repairs or
    /// documents are handled.
    /// </summary>
    Task DeleteMaschineAsync(int id);

    // Kategorien
    Task<List<MaschineKategorie>> GetKategorienAsync();
    /// <summary>
    /// Returns the stored category, so any key assigned on insert comes from the result.
    /// </summary>
    Task<MaschineKategorie> AddKategorieAsync(MaschineKategorie k);
    Task<MaschineKategorie> UpdateKategorieAsync(MaschineKategorie k);
    Task DeleteKategorieAsync(int id);

    // Wartungsaufgaben
    Task<ObservableCollection<Wartungsaufgabe>> GetWartungsaufgabenAsync();
    /// <summary>
    /// Tasks of one machine, returned as a plain list, unlike the full list, which comes as an
    /// observable collection for binding.
    /// </summary>
    Task<List<Wartungsaufgabe>> GetWartungsaufgabenByMaschineAsync(int maschineId);
    Task<Wartungsaufgabe> GetWartungsaufgabeByIdAsync(int id);
    Task<Wartungsaufgabe> AddWartungsaufgabeAsync(Wartungsaufgabe w);
    Task<Wartungsaufgabe> UpdateWartungsaufgabeAsync(Wartungsaufgabe w);
    Task DeleteWartungsaufgabeAsync(int id);

    // Termine
    Task<ObservableCollection<ObjektTermin>> GetObjektTermineAsync();
    /// <summary>
    /// Dates of one machine, returned as a plain list; the full list above comes as an observable
    /// collection.
    /// </summary>
    Task<List<ObjektTermin>> GetObjektTermineByMaschineAsync(int maschineId);
    Task<ObjektTermin> GetObjektTerminByIdAsync(int id);
    Task<ObjektTermin> AddObjektTerminAsync(ObjektTermin t);
    Task<ObjektTermin> UpdateObjektTerminAsync(ObjektTermin t);
    Task DeleteObjektTerminAsync(int id);

    // Wartungsvorlagen
    Task<List<Wartungsvorlage>> GetWartungsvorlagenAsync();
    Task<Wartungsvorlage> AddWartungsvorlageAsync(Wartungsvorlage v);
    Task<Wartungsvorlage> UpdateWartungsvorlageAsync(Wartungsvorlage v);
    Task DeleteWartungsvorlageAsync(int id);

    // Reparaturen
    Task<ObservableCollection<Reparatur>> GetReparaturenAsync();
    /// <summary>
    /// Repairs of one machine, returned as a plain list; the full list comes as an observable
    /// collection.
    /// </summary>
    Task<List<Reparatur>> GetReparaturenByMaschineAsync(int maschineId);
    /// <summary>
    /// Reparaturen, die aus einem bestimmten Anliegen-Dokument (PN25) erzeugt
    /// wurden. Filtert auf den Backlink REP.QuelleDokumentID. Genutzt vom
    /// "Reparaturen"-Block auf dem Anliegen-Detail.
    /// </summary>
    Task<List<Reparatur>> GetReparaturenByQuelleDokumentAsync(int dokumentId);
    /// <summary>
    /// Alle gepflegten Laufkarten-Nummern eines Jahres aus REP.LFD_NR
    /// extrahieren. Nutzt <see cref="LfdNrNumerik"/> zum Parsen.
    /// </summary>
    Task<List<string>> GetLaufkartenNummernAsync(int jahr);
    /// <summary>
    /// Alle Ordner-Namen (REP.Ordner) zur Eingabe-Historie.
    /// </summary>
    Task<List<string>> GetReparaturOrdnerAsync();
    Task<Reparatur> GetReparaturByIdAsync(int id);
    /// <summary>
    /// Looks up a repair by its job card number string, while the overload below takes a year and a
    /// sequence number separately.
    /// </summary>
    Task<Reparatur> GetReparaturByLaufkartenNrAsync(string laufkartenNr);
    /// <summary>
    /// Findet die ReparaturLaufkarte, die zu einer konkreten Laufkarten-
    /// Nummer gehoert. Versucht zuerst direkten Match in
    /// REP_LAUFKARTE.LAUFKARTEN_NR, danach Fallback auf REP.LFD_NR (falls
    /// noch Legacy-Daten ohne Laufkartensubtabelle vorhanden sind).
    /// </summary>
    Task<ReparaturLaufkarte> GetLaufkarteByNummerAsync(string laufkartenNr);
    /// <summary>
    /// Both year and sequence number are needed, because the same sequence number can occur in
    /// different years.
    /// </summary>
    Task<Reparatur> GetReparaturByLaufkartenLfdNrAsync(int jahr, int lfdNr);
    /// <summary>
    /// Findet die ReparaturLaufkarte zum spezifischen Jahr/LfdNr-Paar
    /// (ueber LFD_NR_ALPHA aufgeloest). Damit werden parallele Laufkarten
    /// mit identischer LfdNr aber unterschiedlichem Jahr korrekt
    /// unterschieden.
    /// </summary>
    Task<ReparaturLaufkarte> GetLaufkarteByLfdNrAsync(int jahr, int lfdNr);
    /// <summary>
    /// Setzt die eigenständig gesetzte Laufkarten-Nummer nachträglich nur
    /// falls noch leer — wird vom Auftragsbericht-Export genutzt (Pflichtfeld
    /// beim ersten Export, danach Schutz). Atomarer UPDATE.
    /// </summary>
    Task<bool> SetLaufkartenNummerWennLeerAsync(int reparaturId, string laufkartenNr);
    /// <summary>
    /// Setzt die Laufkarte eines Auftrags inaktiv; reaktivieren kann sie
    /// nur ein Admin.
    /// </summary>
    /// <param name="reparaturId">REP_ID der Reparatur/des Auftrags, der archiviert wird.</param>
    /// <param name="benutzerName">Name oder Identifikation des Benutzers, der die Archivierung durchführt (Optional).</param>
    /// <returns>Gibt True wenn der Auftrag deaktiviert wurde sonst False</returns>
    Task<bool> DeaktiviereLaufkarteAsync(int reparaturId, string benutzerName = null);
    /// <summary>
    /// Setzt die aktive Laufkarte einer Reparatur wieder aktiv.
    /// </summary>
    /// <param name="reparaturId">REP_ID der Reparatur/des Auftrags</param>
    /// <param name="benutzerName">Name des Benutzers der die Reaktivierung durchführt (Optional).</param>
    /// <returns>Gibt True wenn der Auftrag aktiviert wurde sonst False</returns>
    Task<bool> ReaktiviereLaufkarteAsync(int reparaturId, string benutzerName = null);
    /// <summary>
    /// Holt alle Laufkarten einer Reparatur (aktuelle + Legacy-Folgekarten).
    /// </summary>
    /// <param name="reparaturId">REP_ID der Reparatur</param>
    Task<List<ReparaturLaufkarte>> GetReparaturLaufkartenAsync(int reparaturId);
    /// <summary>
    /// Erstellt eine neue Folge-Laufkarte für eine Reparatur mit dem
    /// angegebenen Präfix.
    /// </summary>
    /// <param name="reparaturId">REP_ID</param>
    /// <param name="praefix">Das neue Präfix.</param>
    /// <param name="benutzerName">Optional: Name des Benutzers der die Folgekarte anlegt (für Audit/Logging)</param>
    Task<ReparaturLaufkarte> ErstelleFolgelaufkarteAsync(int reparaturId, string praefix, string benutzerName = null);
    /// <summary>
    /// Returns the stored repair, so callers should take any assigned key from the result.
    /// </summary>
    Task<Reparatur> AddReparaturAsync(Reparatur r);
    Task<Reparatur> UpdateReparaturAsync(Reparatur r);
    /// <summary>
    /// Bucht einen Ausschussvorfall für die Werkstattwoche-Karte.
    /// Schreibt eine REP_ZEIT_EREIGIS-Zeile mit Ereignistyp "Ausschuss" +
    /// setzt den Zähler AUSSCHUSS_MENGE um den Wert hoch — beides in einer
    /// einzigen Service-Aktion. Liefert die neu geladene Reparatur zurück,
    /// damit der Repository-Aufrufer den aktuellen Zähler-Stand anzeigen
    /// kann.
    ///
    /// <para>Idempotenz: Die <paramref name="requestId"/> wird als Operation-
    /// Token auf die Zeitereignis-Zeile gelegt. Doppeltes Tippen schreibt
    /// daher kein zweites Ereignis und erhöht den Zähler nicht doppelt.</para>
    /// </summary>
    Task<Reparatur> BucheAusschussAsync(int reparaturId, decimal menge,
        int? mitarbeiterId, string mitarbeiterName, DateTime zeitpunkt, Guid requestId);
    /// <summary>
    /// Deletes a repair by key; this contract does not say what happens to its time bookings, spare
    /// parts or staff assignments.
    /// </summary>
    Task DeleteReparaturAsync(int id);
    /// <summary>
    /// Reparaturen die zur Abrechnung bereit sind:
    /// nicht "Gespeichert" und nicht bereits abgerechnet (ABGERECHNET_AM/ABRECHNUNGS_RECHNUNG).
    /// </summary>
    Task<List<Reparatur>> GetAbrechenbareReparaturenAsync();
    /// <summary>
    /// Saves a repair together with its working times, spare parts and staff assignments in one
    /// call, so the sub-tables are written alongside the head record.
    /// </summary>
    Task SaveReparaturKomplettAsync(Reparatur reparatur,
        IEnumerable<ReparaturArbeitszeit> arbeitszeiten,
        IEnumerable<ReparaturErsatzteilPosition> ersatzteile,
        IEnumerable<ReparaturMitarbeiterZuordnung> mitarbeiter);

    // Sub-Tabellen-Lesezugriff für QR-Android-Read-Only & UI-Details
    Task<List<ReparaturArbeitszeit>> GetReparaturArbeitszeitenAsync(int reparaturId);

    /// <summary>
    /// Sämtliche Arbeitszeit-Zeilen mit Status "Geplant" über alle Reparaturen
    /// hinweg — Datenquelle für die Planung-als-Gantt-Chart.
    /// Sortiert nach Termin-Von.
    /// </summary>
    Task<List<ReparaturArbeitszeit>> GetAlleGeplantenEinsaetzeAsync();

    /// <summary>
    /// Ersetzt die "Geplant"-Zeiten einer Reparatur atomar.
    /// Gebuchte Arbeiten bleiben unberührt.
    /// </summary>
    Task ErsetzeGeplanteEinsaetzeAsync(Reparatur reparatur,
        IEnumerable<ReparaturArbeitszeit> geplanteEinsaetze);

    /// <summary>
    /// Lesezugriff auf die Zeit-Ereignisse einer Reparatur.
    /// </summary>
    Task<List<ReparaturZeitEreignis>> GetReparaturZeitEreignisseAsync(int reparaturId);

    /// <summary>
    /// Legt ein Zeit-Ereignis zu einer Reparatur an.
    /// </summary>
    Task<ReparaturZeitEreignis> AddReparaturZeitEreignisAsync(ReparaturZeitEreignis ereignis);

    /// <summary>
    /// Lesezugriff auf die Ersatzteil-Positionen einer Reparatur.
    /// </summary>
    Task<List<ReparaturErsatzteilPosition>> GetReparaturErsatzteileAsync(int reparaturId);

    /// <summary>
    /// Lesezugriff auf die Mitarbeiter-Zuordnungen einer Reparatur.
    /// </summary>
    Task<List<ReparaturMitarbeiterZuordnung>> GetReparaturMitarbeiterAsync(int reparaturId);

    /// <summary>
    /// Alle Mitarbeiter-Zuordnungen aller Reparaturen.
    /// </summary>
    Task<List<ReparaturMitarbeiterZuordnung>> GetAlleReparaturMitarbeiterAsync();

    /// <summary>
    /// Markiert eine Reparatur nach erfolgter Rechnungstellung als abgerechnet.
    /// Schreibt ABGERECHNET_AM = jetzt, ABRECHNUNGS_RECHNUNG = rechnungNr und
    /// FA_BereitZurAbrechnung = false. Diese Spalten sind im Repository-Objekt
    /// nicht gemappt und werden auch von SaveReparaturKomplettAsync nicht
    /// überschrieben — keine Kollision mit dem Erledigendatum (ERSTELLT_AM).
    /// </summary>
    Task MarkReparaturAbgerechnetAsync(int reparaturId, int? rechnungDokumentId, string rechnungNummer);

    // Reparatur-Problem-Vorlagen (ESKALATION_2026-05-04)
    Task<List<ReparaturProblemVorlage>> GetReparaturProblemVorlagenAsync();
    /// <summary>
    /// Loads a single problem template by key.
    /// </summary>
    Task<ReparaturProblemVorlage> GetReparaturProblemVorlageByIdAsync(int id);
    Task<ReparaturProblemVorlage> AddReparaturProblemVorlageAsync(ReparaturProblemVorlage v);
    Task<ReparaturProblemVorlage> UpdateReparaturProblemVorlageAsync(ReparaturProblemVorlage v);
    Task DeleteReparaturProblemVorlageAsync(int id);
    /// <summary>
    /// Spare parts of one problem template, read only when the template is opened, like the steps
    /// further down.
    /// </summary>
    Task<List<ReparaturProblemVorlageErsatzteil>> GetReparaturProblemVorlageErsatzteileAsync(int vorlageId);
    /// <summary>
    /// Saves a template together with its spare-part rows in one call, matching the single bulk
    /// read above.
    /// </summary>
    Task SaveReparaturProblemVorlageKomplettAsync(
        ReparaturProblemVorlage vorlage,
        IEnumerable<ReparaturProblemVorlageErsatzteil> ersatzteile);

    // Medien je Standardauftrag.
    Task<List<ReparaturProblemVorlageMedium>> GetReparaturProblemVorlageMedienAsync(int vorlageId);
    /// <summary>
    /// Returns the stored medium record, so its key comes from the result.
    /// </summary>
    Task<ReparaturProblemVorlageMedium> AddReparaturProblemVorlageMediumAsync(ReparaturProblemVorlageMedium medium);
    /// <summary>
    /// Removes one medium by its own key, not by template.
    /// </summary>
    Task DeleteReparaturProblemVorlageMediumAsync(int mediumId);

    // Arbeitsschritte je Standardauftrag (bei Fehlerbeschreibung
    // abarbeiten). Bulk-Read + Bulk-Replace wie bei Ersatzteilen
    // oben: nur zum Detail-Aufklappen, nie im Lade-Hot-Path.
    Task<List<ReparaturProblemVorlageSchritt>> GetReparaturProblemVorlageSchritteAsync(int vorlageId);
    /// <summary>
    /// Replaces all steps of a template in one bulk call, the counterpart of the bulk read above.
    /// </summary>
    Task SaveReparaturProblemVorlageSchritteAsync(
        int vorlageId,
        IEnumerable<ReparaturProblemVorlageSchritt> schritte);

    // Materialien
    Task<ObservableCollection<MaschinenMaterial>> GetMaterialienAsync();
    /// <summary>
    /// Returns the stored material, so any assigned key comes from the result.
    /// </summary>
    Task<MaschinenMaterial> AddMaterialAsync(MaschinenMaterial m);
    Task<MaschinenMaterial> UpdateMaterialAsync(MaschinenMaterial m);
    Task DeleteMaterialAsync(int id);

    // Ersatzteile (Inventar) — REP_ERSATZTEILE
    Task<ObservableCollection<MaschinenErsatzteil>> GetErsatzteileAsync();
    /// <summary>
    /// Returns the stored spare part, so any assigned key comes from the result.
    /// </summary>
    Task<MaschinenErsatzteil> AddErsatzteilAsync(MaschinenErsatzteil e);
    Task<MaschinenErsatzteil> UpdateErsatzteilAsync(MaschinenErsatzteil e);
    Task DeleteErsatzteilAsync(int id);

    // Dokumente
    Task<List<MaschinenDokument>> GetDokumenteByMaschineAsync(int maschineId);
    /// <summary>
    /// Adds a document attached directly to a machine, which is separate from the
    /// machine-to-document links below.
    /// </summary>
    Task<MaschinenDokument> AddDokumentAsync(MaschinenDokument d);
    Task DeleteDokumentAsync(int id);

    // Objekt-Dokument-Verknüpfungen
    Task<List<ObjektDokument>> GetObjektDokumenteByMaschineAsync(int maschineId);
    /// <summary>
    /// Creates a link between an existing document and a machine and returns the link record.
    /// </summary>
    Task<ObjektDokument> AddObjektDokumentAsync(int maschineId, int dokumentId);
    /// <summary>
    /// Removes only the link, by its own key, not the linked document.
    /// </summary>
    Task DeleteObjektDokumentAsync(int id);

    // Historie
    Task<List<MaschinenHistorie>> GetHistorieByMaschineAsync(int maschineId);
    /// <summary>
    /// The contract has no update or delete for history entries.
    /// </summary>
    Task<MaschinenHistorie> AddHistorieAsync(MaschinenHistorie h);

    // Konfigurierbare Objekt-Felder (Basis-Tabelle MASCH_OBJEKT_FELD, Wert
    // JSON-serialisiert in Maschine.KundenspezifischeFelder)
    Task<List<ObjektFeld>> GetObjektFelderAsync(int? kategorieId = null);
    /// <summary>
    /// Field definitions live in the base table; the values for each machine are read and saved
    /// through the methods below.
    /// </summary>
    Task<ObjektFeld> AddObjektFeldAsync(ObjektFeld f);
    Task<ObjektFeld> UpdateObjektFeldAsync(ObjektFeld f);
    Task DeleteObjektFeldAsync(int id);
    /// <summary>
    /// Values of the configurable fields for one machine.
    /// </summary>
    Task<List<ObjektFeldWert>> GetObjektFeldWerteAsync(int maschineId);
    /// <summary>
    /// Saves all field values of one machine in one call; the contract does not say whether values
    /// missing from the set are removed.
    /// </summary>
    Task SaveObjektFeldWerteAsync(int maschineId, IEnumerable<ObjektFeldWert> werte);

    // Arbeitsplan-Vorlagen
    Task<List<ArbeitsplanVorlage>> GetArbeitsplanVorlagenAsync();
    /// <summary>
    /// Loads a single work plan template by key.
    /// </summary>
    Task<ArbeitsplanVorlage> GetArbeitsplanVorlageByIdAsync(int id);
    /// <summary>
    /// Sucht eine Arbeitsplan-Vorlage anhand ihrer Artikelnummer (für die
    /// GLOBAL_ARBEITSPLAN_LOOKUP-Kaskade in REP-Erfassung). Liefert
    /// null wenn keine Vorlage mit dieser Artikelnummer zuständig ist.
    /// </summary>
    Task<ArbeitsplanVorlage> GetArbeitsplanVorlageByArtikelnummerAsync(string artikelnummer);
    Task<ArbeitsplanVorlage> AddArbeitsplanVorlageAsync(ArbeitsplanVorlage v);
    Task<ArbeitsplanVorlage> UpdateArbeitsplanVorlageAsync(ArbeitsplanVorlage v);
    Task DeleteArbeitsplanVorlageAsync(int id);
    /// <summary>
    /// Positions of one work plan template; they are written together with the template through the
    /// bulk save below.
    /// </summary>
    Task<List<ArbeitsplanVorlagePosition>> GetArbeitsplanVorlagePositionenAsync(int vorlageId);
    /// <summary>
    /// Saves the template header and all its positions in one call.
    /// </summary>
    Task SaveArbeitsplanVorlageKomplettAsync(
        ArbeitsplanVorlage vorlage,
        IEnumerable<ArbeitsplanVorlagePosition> positionen);

    // ---- Arbeitsgänge -------------------------------
    Task<List<AuftragArbeitsgang>> GetArbeitsgaengeByReparaturAsync(int reparaturId);
    /// <summary>
    /// Loads an operation by its numeric key; the overload below looks it up by the token carried
    /// in its QR code.
    /// </summary>
    Task<AuftragArbeitsgang> GetArbeitsgangByIdAsync(int id);
    /// <summary>
    /// Looks up an operation by the token string read from its QR code.
    /// </summary>
    Task<AuftragArbeitsgang> GetArbeitsgangByTokenAsync(string qrToken);
    Task<AuftragArbeitsgang> AddArbeitsgangAsync(AuftragArbeitsgang g);
    Task<AuftragArbeitsgang> UpdateArbeitsgangAsync(AuftragArbeitsgang g);
    Task DeleteArbeitsgangAsync(int id);

    // ---- Arbeitsgang-Zeiten -------------------------
    Task<List<ArbeitsgangZeit>> GetArbeitsgangZeitenByReparaturAsync(int reparaturId);
    Task<List<ArbeitsgangZeit>> GetArbeitsgangZeitenByArbeitsgangAsync(int arbeitsgangId);
    /// <summary>
    /// When no staff id is given, open bookings are not filtered by employee.
    /// </summary>
    Task<List<ArbeitsgangZeit>> GetOffeneArbeitsgangZeitenAsync(int? mitarbeiterId = null);
    /// <summary>
    /// Seit Zeitpunkt <paramref name="seitUtc"/> angelegte
    /// Arbeitsgang-Zeit-Buchungen eines Mitarbeiters, unabhängig vom
    /// Auftrag.
    /// </summary>
    Task<List<ArbeitsgangZeit>> GetLetzteArbeitsgangZeitenByMitarbeiterAsync(
        int mitarbeiterId, DateTime seitUtc);
    /// <summary>
    /// Arbeitsgang-Zeit-Buchungen in einem Zeitfenster — Grundlage des
    /// Auftragsbericht-Zeitstrahls.
    /// </summary>
    Task<List<ArbeitsgangZeit>> GetArbeitsgangZeitenByRangeAsync(
        DateTime vonUtc, DateTime bisUtc);
    /// <summary>
    /// Reparatur-Arbeitszeiten in einem Zeitfenster — Grundlage der
    /// Sachkosten-Übersicht.
    /// </summary>
    Task<List<ReparaturArbeitszeit>> GetReparaturArbeitszeitenByRangeAsync(
        DateTime von, DateTime bis);
    /// <summary>
    /// Returns the stored booking, so any assigned key comes from the result.
    /// </summary>
    Task<ArbeitsgangZeit> AddArbeitsgangZeitAsync(ArbeitsgangZeit z);
    /// <summary>
    /// Returns the booking as stored after the update.
    /// </summary>
    Task<ArbeitsgangZeit> UpdateArbeitsgangZeitAsync(ArbeitsgangZeit z);

    // ---- Nicht-Reparatur-Tätigkeitszeiten -----------

    /// <summary>Alle nicht beendeten Tätigkeitszeiten.</summary>
    Task<List<TerminalTaetigkeitsZeit>> GetOffeneTerminalTaetigkeitsZeitenAsync(
        int? mitarbeiterId = null);
    /// <summary>
    /// Tätigkeitszeiten in einem Zeitfenster — Grundlage
    /// des Zeitstrahls im Auftragsbericht.
    /// </summary>
    Task<List<TerminalTaetigkeitsZeit>> GetTerminalTaetigkeitsZeitenByRangeAsync(
        DateTime vonUtc, DateTime bisUtc);
    /// <summary>
    /// Tätigkeitsbuchung starten (Datenquelle des Terminals).
    /// </summary>
    Task<TerminalTaetigkeitsZeit> StarteTerminalTaetigkeitsZeitAsync(
        TerminalTaetigkeitsZeit zeit);
    /// <summary>
    /// Offene Tätigkeitsbuchung des Mitarbeiters für die angegebene
    /// Buchungsart abschließen.
    /// </summary>
    Task<TerminalTaetigkeitsZeit> StoppeTerminalTaetigkeitsZeitAsync(
        int mitarbeiterId,
        TerminalTaetigkeitsArt buchungsart,
        Guid stopRequestId,
        DateTime endeUtc);

    // ---- QR-Wertschöpfungsbericht -------------------

    /// <summary>
    /// Sucht eine Reparatur anhand des QR-Tokens der öffentlichen
    /// Bericht-URL.
    /// </summary>
    Task<Reparatur> GetReparaturByBerichtTokenAsync(string qrToken);
}
