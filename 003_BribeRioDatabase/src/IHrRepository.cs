/*
 * Declares the asynchronous data-access contract for the HR area: staff records, clock entries and
 * breaks, absences, approvals, monthly balances, corrections, field service, staff documents with
 * their field templates, and shift planning. Every member returns a Task, so callers await each
 * read and write. Per-employee reads take a mitarbeiterId as their filter, and the range reads
 * without one take only a von/bis pair. Most areas repeat one pattern: add and update return the
 * entity, and delete takes an id and returns a bare Task. Separate argument-free bulk wipes serve
 * the settings screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Hr;

namespace BribeRio.Database
{
    /// <summary>
    /// HR-Domain: Mitarbeiter, Zeitbuchungen/Pausen, Abwesenheiten, Genehmigungen,
    /// Monatssalden, Aussendienst, Protokoll und HR-Einstellungen.
    /// </summary>
    public interface IHrRepository
    {
        // ------------------------------------------------------------------
        // Mitarbeiter
        // ------------------------------------------------------------------
        Task<ObservableCollection<Mitarbeiter>> GetMitarbeiterAsync();
        Task<Mitarbeiter> GetMitarbeiterByIdAsync(int id);
        /// <summary>
        /// Add and update both return a Mitarbeiter rather than nothing, so a caller can carry on
        /// with the returned object. The full list read above returns an ObservableCollection,
        /// which raises change notifications for bound views.
        /// </summary>
        Task<Mitarbeiter> AddMitarbeiterAsync(Mitarbeiter m);
        Task<Mitarbeiter> UpdateMitarbeiterAsync(Mitarbeiter m);
        /// <summary>
        /// Removes one record by id and returns a bare Task, so the signature reports nothing about
        /// whether a row existed. The bulk variant below takes no argument at all.
        /// </summary>
        Task DeleteMitarbeiterAsync(int id);
        /// <summary>
        /// Entfernt alle Mitarbeiter-Datensätze (Kinder per FK-Cascade).
        /// "Alle Mitarbeiter löschen" in den HR-Einstellungen.
        /// </summary>
        Task DeleteAllMitarbeiterAsync();

        // ------------------------------------------------------------------
        // Zeitbuchungen (Stempelungen)
        // ------------------------------------------------------------------
        Task<List<HrZeitbuchung>> GetZeitbuchungenAsync(int mitarbeiterId, DateTime datum);
        /// <summary>
        /// GetZeitbuchungenAsync filters by one employee and one day, but this read takes only a
        /// von/bis pair and no employee id. The signature does not fix whether bis is inclusive.
        /// </summary>
        Task<List<HrZeitbuchung>> GetZeitbuchungenByRangeAsync(DateTime von, DateTime bis);
        /// <summary>
        /// Both writes take the whole HrZeitbuchung and return one, while delete needs only the id.
        /// </summary>
        Task<HrZeitbuchung> AddZeitbuchungAsync(HrZeitbuchung buchung);
        Task<HrZeitbuchung> UpdateZeitbuchungAsync(HrZeitbuchung buchung);
        Task DeleteZeitbuchungAsync(int id);
        /// <summary>
        /// Setzt alle Stempelungen und Pausen auf unstempled, ohne Daten zu löschen.
        /// "Stempeldaten zurücksetzen" in den HR-Einstellungen.
        /// </summary>
        Task ResetAllStempeldatenAsync();
        /// <summary>
        /// Entfernt alle Zeitbuchungen (Kinder per FK-Cascade).
        /// "Alle Stempelungen löschen" in den HR-Einstellungen.
        /// </summary>
        Task DeleteAllZeitbuchungenAsync();
        /// <summary>
        /// Entfernt alle Pausen-Datensätze.
        /// "Alle Pausen löschen" in den HR-Einstellungen.
        /// </summary>
        Task DeleteAllPausenAsync();
        /// <summary>
        /// Entfernt alle Monatssalden (Zeitsalden).
        /// "Alle Zeitsalden löschen" in den HR-Einstellungen.
        /// </summary>
        Task DeleteAllMonatssaldenAsync();
        /// <summary>
        /// Entfernt alle Genehmigungen.
        /// "Alle Genehmigungen löschen" in den HR-Einstellungen.
        /// </summary>
        Task DeleteAllGenehmigungenAsync();
        /// <summary>
        /// Entfernt alle Änderungsprotokoll-Einträge.
        /// "Änderungsprotokoll löschen" in den HR-Einstellungen.
        /// </summary>
        Task DeleteAllAenderungsProtokollAsync();

        // ------------------------------------------------------------------
        // Pausen
        // ------------------------------------------------------------------
        Task<List<HrPause>> GetPausenAsync(int mitarbeiterId, DateTime datum);
        /// <summary>
        /// The three break reads differ in their filter: one employee on one day, one employee over
        /// a von/bis span, or one day with no employee filter.
        /// </summary>
        Task<List<HrPause>> GetPausenByMitarbeiterRangeAsync(int mitarbeiterId, DateTime von, DateTime bis);
        Task<List<HrPause>> GetPausenByDateAsync(DateTime datum);
        /// <summary>
        /// Break writes mirror the clock-entry writes: add and update return the HrPause, and
        /// delete takes only an id.
        /// </summary>
        Task<HrPause> AddPauseAsync(HrPause pause);
        Task<HrPause> UpdatePauseAsync(HrPause pause);
        Task DeletePauseAsync(int id);

        // ------------------------------------------------------------------
        // Abwesenheiten
        // ------------------------------------------------------------------
        Task<ObservableCollection<HrAbwesenheit>> GetAbwesenheitenAsync();
        /// <summary>
        /// The full list comes as an ObservableCollection, while the per-employee and von/bis reads
        /// return plain lists.
        /// </summary>
        Task<List<HrAbwesenheit>> GetAbwesenheitenByMitarbeiterAsync(int mitarbeiterId);
        Task<List<HrAbwesenheit>> GetAbwesenheitenByRangeAsync(DateTime von, DateTime bis);
        Task<HrAbwesenheit> AddAbwesenheitAsync(HrAbwesenheit abwesenheit);
        Task<HrAbwesenheit> UpdateAbwesenheitAsync(HrAbwesenheit abwesenheit);
        /// <summary>
        /// Single delete by id. Of the two bulk deletes below, one takes no filter and the other
        /// takes a collection of AbwesenheitArt values.
        /// </summary>
        Task DeleteAbwesenheitAsync(int id);
        /// <summary>
        /// Entfernt alle Abwesenheiten.
        /// "Alle Abwesenheiten löschen" in den HR-Einstellungen.
        /// </summary>
        Task DeleteAllAbwesenheitenAsync();
        /// <summary>
        /// Entfernt alle Abwesenheiten der angegebenen Arten.
        /// "Abwesenheiten nach Art löschen" in den HR-Einstellungen.
        /// </summary>
        Task DeleteAbwesenheitenByArtAsync(IReadOnlyCollection<AbwesenheitArt> arten);

        // ------------------------------------------------------------------
        // Änderungsprotokoll
        // ------------------------------------------------------------------
        Task<List<HrAenderungsProtokoll>> GetProtokollAsync(int mitarbeiterId);
        /// <summary>
        /// The change log is only appended to and read per employee here. There is no update or
        /// single delete, only the bulk DeleteAllAenderungsProtokollAsync in the clock-entry
        /// section.
        /// </summary>
        Task<HrAenderungsProtokoll> AddProtokollAsync(HrAenderungsProtokoll eintrag);

        // ------------------------------------------------------------------
        // Genehmigungen
        // ------------------------------------------------------------------
        Task<List<HrGenehmigung>> GetGenehmigungenAsync();
        /// <summary>
        /// Approvals can be read all at once, only the open ones, or per employee, and all three
        /// reads return plain lists.
        /// </summary>
        Task<List<HrGenehmigung>> GetOffeneGenehmigungenAsync();
        Task<List<HrGenehmigung>> GetGenehmigungenByMitarbeiterAsync(int mitarbeiterId);
        Task<HrGenehmigung> AddGenehmigungAsync(HrGenehmigung genehmigung);
        Task<HrGenehmigung> UpdateGenehmigungAsync(HrGenehmigung genehmigung);
        /// <summary>
        /// Deletes by the approval's own id. DeleteGenehmigungenByReferenzAsync instead takes a
        /// referenzId together with a GenehmigungsTyp.
        /// </summary>
        Task DeleteGenehmigungAsync(int id);
        /// <summary>
        /// Entfernt alle Genehmigungen, die an einen Anlass gebunden sind
        /// (z. B. ein zurückgezogener Antrag samt Genehmigung).
        /// </summary>
        Task DeleteGenehmigungenByReferenzAsync(int referenzId, GenehmigungsTyp typ);

        // ------------------------------------------------------------------
        // HR-Einstellungen
        // ------------------------------------------------------------------
        Task<HrEinstellungen> GetHrEinstellungenAsync();
        /// <summary>
        /// Settings have one get and a save that returns the saved object. Neither takes an id, so
        /// the contract addresses a single settings record.
        /// </summary>
        Task<HrEinstellungen> SaveHrEinstellungenAsync(HrEinstellungen einstellungen);

        // ------------------------------------------------------------------
        // Monatssalden
        // ------------------------------------------------------------------
        Task<List<HrMonatssaldo>> GetMonatssaldenAsync(int mitarbeiterId, int jahr);
        /// <summary>
        /// There are three balance reads. GetMonatssaldenAsync returns one employee's months of a
        /// jahr, this method returns one month for one employee, and GetAllMonatssaldenAsync
        /// returns one month across employees. For example, (5, jahr, 3) asks for employee 5 and
        /// monat 3.
        /// </summary>
        Task<HrMonatssaldo> GetMonatssaldoAsync(int mitarbeiterId, int jahr, int monat);
        /// <summary>
        /// Balances are written only through this save, with no separate add or update. There is no
        /// single delete, only DeleteAllMonatssaldenAsync.
        /// </summary>
        Task<HrMonatssaldo> SaveMonatssaldoAsync(HrMonatssaldo saldo);
        Task<List<HrMonatssaldo>> GetAllMonatssaldenAsync(int jahr, int monat);

        // ------------------------------------------------------------------
        // Zeitkonto-Korrekturen
        // ------------------------------------------------------------------
        Task<List<HrZeitkontoKorrektur>> GetZeitkontoKorrekturenAsync(int mitarbeiterId, DateTime bis);
        /// <summary>
        /// Corrections are read per employee up to a bis date, with no start date. They can only be
        /// added; the contract has no update or delete for them.
        /// </summary>
        Task<HrZeitkontoKorrektur> AddZeitkontoKorrekturAsync(HrZeitkontoKorrektur korrektur);

        // ------------------------------------------------------------------
        // Aussendienst
        // ------------------------------------------------------------------
        Task<List<HrAussendienst>> GetAussendienstAsync();
        /// <summary>
        /// Field-service reads follow the same three shapes as absences: everything, per employee,
        /// and by von/bis span, all as plain lists.
        /// </summary>
        Task<List<HrAussendienst>> GetAussendienstByMitarbeiterAsync(int mitarbeiterId);
        Task<List<HrAussendienst>> GetAussendienstByRangeAsync(DateTime von, DateTime bis);
        /// <summary>
        /// Add and update return the HrAussendienst entry, and delete takes only its id.
        /// </summary>
        Task<HrAussendienst> AddAussendienstAsync(HrAussendienst eintrag);
        Task<HrAussendienst> UpdateAussendienstAsync(HrAussendienst eintrag);
        Task DeleteAussendienstAsync(int id);

        // ------------------------------------------------------------------
        // Mitarbeiter-Dokumente (Smart-Scan/PDF-Auswertung)
        // ------------------------------------------------------------------
        Task<List<HrMitarbeiterDokument>> GetMitarbeiterDokumenteAsync(int mitarbeiterId);
        /// <summary>
        /// One read filters by employee and the other returns documents for all employees. Writes
        /// are made per document.
        /// </summary>
        Task<List<HrMitarbeiterDokument>> GetAlleMitarbeiterDokumenteAsync();
        Task<HrMitarbeiterDokument> AddMitarbeiterDokumentAsync(HrMitarbeiterDokument dok);
        Task<HrMitarbeiterDokument> UpdateMitarbeiterDokumentAsync(HrMitarbeiterDokument dok);
        Task DeleteMitarbeiterDokumentAsync(int id);

        // ------------------------------------------------------------------
        // Dokument-Feldvorlagen
        // ------------------------------------------------------------------
        Task<List<HrDokumentFeldVorlage>> GetDokumentFeldVorlagenAsync(int mitarbeiterId);
        /// <summary>Lädt alle (auch ausgeblendeten) Felder — nur für die Backend-Verwaltung.</summary>
        Task<List<HrDokumentFeldVorlage>> GetAlleDokumentFeldVorlagenAsync();
        /// <summary>
        /// Templates can be read per employee, all at once, by id, or just counted.
        /// CountDokumentFeldVorlagenAsync returns only an int.
        /// </summary>
        Task<HrDokumentFeldVorlage> GetDokumentFeldVorlageByIdAsync(int id);
        Task<int> CountDokumentFeldVorlagenAsync();
        /// <summary>
        /// Templates can be added and deleted but not updated. Hiding a field for one employee goes
        /// through a separate Ausblendung entry keyed by mitarbeiterId and vorlageId, not through a
        /// change to the template.
        /// </summary>
        Task<HrDokumentFeldVorlage> AddDokumentFeldVorlageAsync(HrDokumentFeldVorlage vorlage);
        Task DeleteDokumentFeldVorlageAsync(int id);
        /// <summary>
        /// Removes every template and takes no filter.
        /// </summary>
        Task DeleteAlleDokumentFeldVorlagenAsync();

        /// <summary>Liefert die für den Mitarbeiter ausgeblendeten Vorlagen-Ids.</summary>
        Task<HashSet<int>> GetAusgeblendeteDokumentFeldVorlageIdsAsync(int mitarbeiterId);
        /// <summary>Blendet ein vorhandenes Feld für den Mitarbeiter aus.</summary>
        Task AddDokumentFeldAusblendungAsync(int mitarbeiterId, int vorlageId);

        // ------------------------------------------------------------------
        // Mitarbeiter: Eigentum, Qualifikationen, Bemerkungen
        // ------------------------------------------------------------------
        Task<List<HrMitarbeiterEigentum>> GetMitarbeiterEigentumAsync(int mitarbeiterId);
        /// <summary>
        /// Property items are read per employee, and the three writes work on single entries, with
        /// delete by id.
        /// </summary>
        Task<HrMitarbeiterEigentum> AddMitarbeiterEigentumAsync(HrMitarbeiterEigentum eintrag);
        Task<HrMitarbeiterEigentum> UpdateMitarbeiterEigentumAsync(HrMitarbeiterEigentum eintrag);
        Task DeleteMitarbeiterEigentumAsync(int id);

        /// <summary>
        /// Qualifications follow the same per-employee read plus add, update and delete-by-id shape
        /// as property items.
        /// </summary>
        Task<List<HrMitarbeiterQualifikation>> GetMitarbeiterQualifikationenAsync(int mitarbeiterId);
        Task<HrMitarbeiterQualifikation> AddMitarbeiterQualifikationAsync(HrMitarbeiterQualifikation eintrag);
        Task<HrMitarbeiterQualifikation> UpdateMitarbeiterQualifikationAsync(HrMitarbeiterQualifikation eintrag);
        Task DeleteMitarbeiterQualifikationAsync(int id);

        /// <summary>
        /// Remarks are read per employee here, and the admin-only read below returns all of them.
        /// </summary>
        Task<List<HrMitarbeiterBemerkung>> GetMitarbeiterBemerkungenAsync(int mitarbeiterId);
        /// <summary>Lädt alle Bemerkungen — nur für die Backend-Verwaltung.</summary>
        Task<List<HrMitarbeiterBemerkung>> GetAlleMitarbeiterBemerkungenAsync();
        Task<HrMitarbeiterBemerkung> AddMitarbeiterBemerkungAsync(HrMitarbeiterBemerkung eintrag);
        Task<HrMitarbeiterBemerkung> UpdateMitarbeiterBemerkungAsync(HrMitarbeiterBemerkung eintrag);
        Task DeleteMitarbeiterBemerkungAsync(int id);

        // Schichtplanung: Arbeitsort je Mitarbeiter (Stamm + Wochen-Abweichung)
        Task<HrArbeitsortEinstellung> GetArbeitsortEinstellungAsync(int mitarbeiterId);
        /// <summary>
        /// An employee's Arbeitsort setting is read by mitarbeiterId as a single object, not a
        /// list, and written by add or update. There is no delete for it.
        /// </summary>
        Task<HrArbeitsortEinstellung> AddArbeitsortEinstellungAsync(HrArbeitsortEinstellung eintrag);
        Task<HrArbeitsortEinstellung> UpdateArbeitsortEinstellungAsync(HrArbeitsortEinstellung eintrag);
        /// <summary>
        /// Week plans are a list per employee with full add, update and delete.
        /// GetAlleWochenplaeneAsync further down reads them for all employees.
        /// </summary>
        Task<List<HrWochenplan>> GetWochenplanAsync(int mitarbeiterId);
        Task<HrWochenplan> AddWochenplanAsync(HrWochenplan eintrag);
        Task<HrWochenplan> UpdateWochenplanAsync(HrWochenplan eintrag);
        Task DeleteWochenplanAsync(int id);
        /// <summary>
        /// Deviations are read per employee without a span, or by von/bis span without an employee
        /// filter.
        /// </summary>
        Task<List<HrArbeitsortAbweichung>> GetArbeitsortAbweichungenAsync(int mitarbeiterId);
        Task<List<HrArbeitsortAbweichung>> GetArbeitsortAbweichungenByRangeAsync(DateTime von, DateTime bis);
        Task<HrArbeitsortAbweichung> AddArbeitsortAbweichungAsync(HrArbeitsortAbweichung eintrag);
        Task<HrArbeitsortAbweichung> UpdateArbeitsortAbweichungAsync(HrArbeitsortAbweichung eintrag);
        Task DeleteArbeitsortAbweichungAsync(int id);

        // Schichtplanung: Schichtvorlagen (zentral) + Zuweisungen
        Task<List<HrSchichtVorlage>> GetSchichtVorlagenAsync();
        /// <summary>
        /// Shift templates take no employee parameter. Each can be added, updated or deleted by id.
        /// </summary>
        Task<HrSchichtVorlage> AddSchichtVorlageAsync(HrSchichtVorlage vorlage);
        Task<HrSchichtVorlage> UpdateSchichtVorlageAsync(HrSchichtVorlage vorlage);
        Task DeleteSchichtVorlageAsync(int id);
        /// <summary>Referenzen der Schicht-Codes: Dienstplan-Zuweisungen + Wochenpläne.</summary>
        Task<Dictionary<string, int>> GetSchichtVerwendungAsync();
        /// <summary>Alle Wochenpläne aller Mitarbeiter.</summary>
        Task<List<HrWochenplan>> GetAlleWochenplaeneAsync();
        /// <summary>
        /// Assignments can be read by von/bis span for all staff, by employee and span, or, for the
        /// machine list, regardless of span.
        /// </summary>
        Task<List<HrSchichtZuweisung>> GetSchichtZuweisungenByRangeAsync(DateTime von, DateTime bis);
        /// <summary>
        /// Alle maschinengebundenen Schicht-Zuweisungen (SchichtMaschineId gesetzt) — auch
        /// außerhalb des Wochenfensters, für die Maschinenplanungs-Liste.
        /// </summary>
        Task<List<HrSchichtZuweisung>> GetMaschinenBesetzungenAsync();
        /// <summary>Schichten eines Mitarbeiters im Zeitraum (Konflikt-Prüfung Fehlzeiten).</summary>
        Task<List<HrSchichtZuweisung>> GetSchichtZuweisungenByMitarbeiterAsync(
            int mitarbeiterId, DateTime von, DateTime bis);
        Task<HrSchichtZuweisung> AddSchichtZuweisungAsync(HrSchichtZuweisung zuweisung);
        Task<HrSchichtZuweisung> UpdateSchichtZuweisungAsync(HrSchichtZuweisung zuweisung);
        Task DeleteSchichtZuweisungAsync(int id);
        /// <summary>
        /// Removes every shift assignment and takes no filter.
        /// </summary>
        Task DeleteAllSchichtZuweisungenAsync();

        // Schichtplanung: Änderungsprotokoll (jede Planänderung)
        Task<List<HrPlanAenderung>> GetPlanAenderungenAsync(int max = 200);
        /// <summary>
        /// Plan changes are only appended and read here. The read caps the result at max entries,
        /// which is 200 when the caller passes nothing, and there is no update or delete.
        /// </summary>
        Task<HrPlanAenderung> AddPlanAenderungAsync(HrPlanAenderung eintrag);
    }
}
