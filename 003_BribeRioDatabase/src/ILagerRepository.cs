using System.Collections.ObjectModel;
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Stock, storage-location, movement, QR-label, history, favourite and stocktaking access in one
/// contract; most lookups are keyed by firma/firmaId, so the caller supplies the tenant explicitly.
/// </summary>
public interface ILagerRepository
{
    #region Bestand
    Task<ObservableCollection<Lagerbestand>> GetLagerbestandAsync();
    /// <summary>
    /// Returns null when no stock row exists for this firm, product and location; use this instead
    /// of the non-nullable overload when absence is an expected case.
    /// </summary>
    Task<Lagerbestand?> TryGetLagerbestandAsync(int firma_id, int produktId, int lagerOrtId);
    /// <summary>
    /// Same key as TryGetLagerbestandAsync but declared non-nullable, so callers should expect a
    /// row to exist for the combination.
    /// </summary>
    Task<Lagerbestand> GetLagerbestandAsync(int firma_id, int produktId, int lagerOrtId);
    /// <summary>
    /// One product can have stock rows at several locations; this returns all of them for the given
    /// firm.
    /// </summary>
    Task<ObservableCollection<Lagerbestand>> GetLagerbestaendeAsync(int firma_id, int produktId);
    Task<Lagerbestand> UpdateLagerbestandAsync(Lagerbestand item);
    Task<Lagerbestand> InsertLagerbestandAsync(Lagerbestand item);
    /// <summary>
    /// Takes a product ID, not a stock-row ID, so it targets the product's stock rows rather than
    /// one row; use DeleteLagerbestandByIdAsync for a single row.
    /// </summary>
    Task DeleteLagerbestandAsync(int produktID); // Parameter entspricht Produkt_ID
    Task DeleteLagerbestandByIdAsync(int lagerbestandId);
    Task<Lagerbestand?> TryGetLagerbestandByIdAsync(int lagerbestandId);
    /// <summary>
    /// Single entry point for callers that do not know whether the row already exists; the returned
    /// object is the persisted state.
    /// </summary>
    Task<Lagerbestand> AddOrUpdateAsync(Lagerbestand lagerbestand);
    /// <summary>
    /// Shares its name with the three-key overload; this one takes an id and a product ID, so check
    /// argument order when calling.
    /// </summary>
    Task<Lagerbestand> GetLagerbestandAsync(int id, int produktID);
    #endregion

    #region Lagerort
    /// <summary>
    /// Declared without a firm parameter, unlike GetLagerorteAsync(firmaId); pick the overload
    /// according to the tenant scope you need.
    /// </summary>
    Task<ObservableCollection<LagerOrt>> GetLagerorte();
    Task<ObservableCollection<LagerOrt>> GetLagerorteAsync(int firmaId);
    Task<LagerOrt> UpdateLagerort(LagerOrt ort);
    Task<LagerOrt> InsertLagerort(LagerOrt ort);
    Task DeleteLagerort(int id);
    #endregion

    #region Lagerbewegung
    /// <summary>
    /// Moves quantity between two locations of one product and firm; referenz tags the movement so
    /// it can later be found through GetLagerbewegungenByReferenzenAsync. buchungsdatum is
    /// optional.
    /// </summary>
    Task UmbuchenAsync(int firmaId, int produktId, int vonLagerOrtId, int nachLagerOrtId, int menge, string referenz, string notiz, Guid userId, DateTime? buchungsdatum = null);
    /// <summary>
    /// Returns an int; the contract does not say whether this is the new stock level or an ID, so
    /// check the implementation before relying on it.
    /// </summary>
    Task<int> EinbuchenAsync(int firmaId, int produktId, int lagerortId, int menge, string notiz, Guid userId);
    /// <summary>
    /// Counterpart to EinbuchenAsync with the same parameter shape; menge is passed as a plain int,
    /// so callers decide how its sign is handled.
    /// </summary>
    Task<int> AusbuchenAsync(int firmaId, int produktId, int lagerortId, int menge, string notiz, Guid userId);
    // True, wenn der Artikel als Stückliste/Verkaufseinheit Kind-Artikel hat (verdeckter Bestand)
    Task<bool> HatKindArtikelAsync(int produktId);

    /// <summary>
    /// Writes a movement record directly; it does not go through the
    /// UmbuchenAsync/EinbuchenAsync/AusbuchenAsync booking operations.
    /// </summary>
    Task<Lagerbewegung> AddBewegungAsync(Lagerbewegung bev);
    Task DeleteBewegungAsync(int id);

    /// <summary>
    /// limit caps the number of rows returned; the order is not stated here.
    /// </summary>
    Task<List<Lagerbewegung>> GetLagerbewegungenAsync(int limit);
    /// <summary>
    /// Date-range overload; whether bisDate is inclusive is not stated, unlike
    /// GetInventurenNachStichtagAsync, which is explicitly exclusive at the end.
    /// </summary>
    Task<List<Lagerbewegung>> GetLagerbewegungenAsync(DateTime fromdate, DateTime bisDate);
    /// <summary>
    /// Scoped to firm and product, defaulting to 50 entries.
    /// </summary>
    Task<List<Lagerbewegung>> GetLagerbewegungenByProduktIdAsync(int firmaId, int produktId, int limit = 50);

    /// <summary>Lagerbewegungen anhand konkreter Buchungsreferenzen für einen Mandanten.</summary>
    Task<List<Lagerbewegung>> GetLagerbewegungenByReferenzenAsync(int firmaId, IReadOnlyCollection<string> referenzen);
    #endregion

    #region Lagerplatz QR-Codes
    /// <summary>
    /// Lagerort anhand von technischer ID (OmnDE...) abrufen
    /// </summary>
    Task<LagerOrt?> GetLagerortByTechnischeIdAsync(string technischeId);

    /// <summary>
    /// Lagerort anhand von QR-Code abrufen
    /// </summary>
    Task<LagerOrt?> GetLagerortByQrCodeAsync(string qrCode);

    /// <summary>
    /// Lagerorte suchen (für autocomplete etc.)
    /// </summary>
    Task<List<LagerOrt>> SearchLagerorteAsync(string suchbegriff, int limit = 50);

    /// <summary>
    /// QR-Codes generieren und optional an vorhandene Lagerplätze zuordnen
    /// </summary>
    Task<List<LagerplatzQrCode>> GenerateQrCodesAsync(int anzahl, SharedModels.Enums.EtikettenFormat format);

    /// <summary>
    /// Alle QR-Codes abrufen
    /// </summary>
    Task<ObservableCollection<LagerplatzQrCode>> GetQrCodesAsync();

    /// <summary>
    /// Ungebundene QR-Codes abrufen (noch keinem Lagerort zugeordnet)
    /// </summary>
    Task<List<LagerplatzQrCode>> GetUnzugeordneteQrCodesAsync();

    /// <summary>
    /// QR-Code anhand Scancode abrufen
    /// </summary>
    Task<LagerplatzQrCode?> GetQrCodeByCodeAsync(string code);

    /// <summary>
    /// QR-Code aktualisieren
    /// </summary>
    Task<LagerplatzQrCode> UpdateQrCodeAsync(LagerplatzQrCode qrCode);

    /// <summary>
    /// QR-Code an Lagerort zuordnen
    /// </summary>
    Task ZuordneQrCodeAsync(int qrCodeId, int lagerortId);

    /// <summary>
    /// QR-Code als gedruckt markieren
    /// </summary>
    Task MarkQrCodesAlsGedrucktAsync(IEnumerable<int> qrCodeIds);
    #endregion

    #region Lagerplatz-Historie & Favoriten
    /// <summary>
    /// Neuen Historieneintrag erstellen
    /// </summary>
    Task<LagerplatzHistorie> AddHistorieAsync(LagerplatzHistorie historie);

    /// <summary>
    /// Historie eines Lagerorts abrufen
    /// </summary>
    Task<List<LagerplatzHistorie>> GetHistorieByLagerortAsync(int lagerortId, int limit = 100);

    /// <summary>
    /// Historie eines Produkts an verschiedenen Plätzen abrufen
    /// </summary>
    Task<List<LagerplatzHistorie>> GetHistorieByProduktAsync(int produktId, int limit = 100);

    /// <summary>
    /// Alle Favoriten eines Benutzers abrufen
    /// </summary>
    Task<ObservableCollection<LagerplatzFavorit>> GetFavoritenAsync(Guid benutzerId);

    /// <summary>
    /// Neuen Favoriten speichern
    /// </summary>
    Task<LagerplatzFavorit> AddFavoritAsync(LagerplatzFavorit favorit);

    /// <summary>
    /// Favorit löschen
    /// </summary>
    Task DeleteFavoritAsync(int favoritId);
    #endregion

    #region Inventur / Bestandszählung
    /// <summary>
    /// Neue Inventur für einen Lagerplatz anlegen
    /// </summary>
    Task<LagerplatzInventur> InsertInventurAsync(LagerplatzInventur inventur);

    /// <summary>
    /// Inventur aktualisieren (z.B. bei Abschluss)
    /// </summary>
    Task<LagerplatzInventur> UpdateInventurAsync(LagerplatzInventur inventur);

    /// <summary>
    /// Inventur nach ID abrufen
    /// </summary>
    Task<LagerplatzInventur?> GetInventurAsync(int inventurId);

    /// <summary>
    /// Inventuren eines Lagerplatzes abrufen (neueste zuerst)
    /// </summary>
    Task<List<LagerplatzInventur>> GetInventurenByLagerortAsync(int lagerortId, int limit = 20);

    /// <summary>
    /// Offene (noch nicht abgeschlossene) Inventuren
    /// </summary>
    Task<List<LagerplatzInventur>> GetOffeneInventurenAsync();

    /// <summary>
    /// Position einer Inventur hinzufügen
    /// </summary>
    Task<InventurPosition> InsertInventurPositionAsync(InventurPosition position);

    /// <summary>
    /// Position aktualisieren (erfasste Menge bei Zählung)
    /// </summary>
    Task<InventurPosition> UpdateInventurPositionAsync(InventurPosition position);

    /// <summary>
    /// Position nur aktualisieren, wenn die gespeicherten Seriennummern noch dem erwarteten Stand entsprechen.
    /// Liefert false, wenn kein Datensatz getroffen wurde.
    /// </summary>
    Task<bool> TryUpdateInventurPositionAsync(InventurPosition position, string erwarteteSeriennummernJson);

    /// <summary>
    /// Eine einzelne Inventur-Position per ID laden (für Änderungsprotokoll beim Speichern).
    /// </summary>
    Task<InventurPosition?> GetInventurPositionAsync(int positionId);

    /// <summary>
    /// Alle Positionen einer Inventur
    /// </summary>
    Task<List<InventurPosition>> GetInventurPositionenAsync(int inventurId);

    /// <summary>
    /// Alle Inventuren (neueste zuerst) - für Inventur-Übersicht
    /// </summary>
    Task<List<LagerplatzInventur>> GetInventurenAsync(int limit = 200);

    // === Eindeutige Abschlussnummer (Prüfpunkt-Versiegelung) ===

    /// <summary>
    /// Abschlussnummern eines Jahres abrufen (für Fortlauf-Bestimmung)
    /// </summary>
    Task<List<string>> GetInventurNummernAsync(int jahr);

    /// <summary>
    /// Inventur exklusiv anlegen: höchstens eine offene Inventur je Lagerplatz.
    /// Bestehende Inventuren bleiben unverändert — das Ergebnis meldet das Konflikt-Objekt,
    /// damit der Aufrufer entscheiden kann.
    /// </summary>
    Task<(LagerplatzInventur? angelegt, LagerplatzInventur? konflikt)> InsertInventurExklusivAsync(LagerplatzInventur inventur);

    /// <summary>
    /// Führt den Inventur-Abschluss serverseitig atomar aus (RPC inventur_buche_differenzen):
    /// Eigentumsprüfung → Status offen→abgeschlossen → Bestandskorrektur je Position → Lager-Historie.
    /// Ein Retry verbucht keine Differenz doppelt.
    /// </summary>
    Task<SharedModels.Lager.Inventur.InventurBuchungsErgebnis> BucheInventurdifferenzenAsync(SharedModels.Lager.Inventur.InventurBuchungsAuftrag auftrag);

    /// <summary>
    /// Inventur-Kopfzahlen per Status-Guard persistieren (positionen_gesamt/gezaehlt/mit_abweichung).
    /// Liefert false (kein Update), wenn der Lauf bereits in einem anderen Status ist.
    /// </summary>
    Task<bool> UpdateInventurKopfzahlenAsync(
        int inventurId,
        SharedModels.Enums.InventurStatus erwarteterStatus,
        SharedModels.Enums.InventurStatus neuerStatus,
        int positionenGesamt,
        int positionenGezaehlt,
        int positionenMitAbweichung);

    // === Inventur-Kampagne (Ausbaustufe 5.2) ===

    Task<List<SharedModels.Lager.Inventur.Kampagne.InventurKampagne>> GetInventurKampagnenAsync();

    /// <summary>
    /// Returns null when no campaign has this ID.
    /// </summary>
    Task<SharedModels.Lager.Inventur.Kampagne.InventurKampagne?> GetInventurKampagneAsync(int kampagneId);

    /// <summary>
    /// Creates only the campaign header; locations, sessions and people are added through the
    /// separate insert methods below.
    /// </summary>
    Task<SharedModels.Lager.Inventur.Kampagne.InventurKampagne> InsertInventurKampagneAsync(SharedModels.Lager.Inventur.Kampagne.InventurKampagne kampagne);

    /// <summary>
    /// Status-Guard: nur schreiben, wenn die Kampagne weiterhin im erwarteten Status ist.
    /// </summary>
    Task<bool> UpdateInventurKampagneStatusAsync(
        int kampagneId,
        SharedModels.Lager.Inventur.Kampagne.InventurKampagneStatus erwartet,
        SharedModels.Lager.Inventur.Kampagne.InventurKampagneStatus neu,
        DateTime? abgeschlossenAm,
        Guid? abgeschlossenVon,
        string? abgeschlossenVonName,
        string? bemerkung);

    /// <summary>
    /// Takes several campaign IDs at once so an overview can load all locations in one call.
    /// </summary>
    Task<List<SharedModels.Lager.Inventur.Kampagne.InventurKampagnePlatz>> GetInventurKampagnePlaetzeAsync(IEnumerable<int> kampagneIds);

    /// <summary>
    /// Bulk insert; the contract states no uniqueness rule for duplicate locations within one
    /// campaign.
    /// </summary>
    Task InsertInventurKampagnePlaetzeAsync(IEnumerable<SharedModels.Lager.Inventur.Kampagne.InventurKampagnePlatz> plaetze);

    /// <summary>
    /// Returns the number of rows deleted, which can be lower than the number of IDs passed when
    /// some were not assigned.
    /// </summary>
    Task<int> DeleteInventurKampagnePlaetzeAsync(int kampagneId, IEnumerable<int> lagerortIds);

    /// <summary>
    /// Batch loading by campaign ID, in the same way as GetInventurKampagnePlaetzeAsync.
    /// </summary>
    Task<List<SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung>> GetInventurKampagneSitzungenAsync(IEnumerable<int> kampagneIds);

    /// <summary>
    /// Reverse lookup: from stocktaking runs back to their campaign sessions.
    /// </summary>
    Task<List<SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung>> GetInventurKampagneSitzungenFuerInventurenAsync(IEnumerable<int> inventurIds);

    /// <summary>
    /// Sitzung exklusiv zuordnen. Besteht bereits eine Zuordnung, wird sie als Konflikt
    /// zurückgegeben statt überschrieben.
    /// </summary>
    Task<(SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung? angelegt, SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung? konflikt)> InsertInventurKampagneSitzungExklusivAsync(SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung zuordnung);

    /// <summary>
    /// Inventuren im Zeitraum von <paramref name="von"/> bis ausschließlich <paramref name="bisExklusiv"/>.
    /// </summary>
    Task<List<LagerplatzInventur>> GetInventurenNachStichtagAsync(DateTime von, DateTime bisExklusiv);

    /// <summary>
    /// Welche Jahre (= YEAR(begonnen_am) der Inventur) sind in der DB vorhanden?
    /// </summary>
    Task<List<int>> GetInventurJahreAsync();

    /// <summary>
    /// Positionen mehrerer Inventuren auf einmal laden - vermeidet N+1-Abfragen in der Kampagnen-Übersicht.
    /// </summary>
    Task<List<InventurPosition>> GetInventurPositionenFuerInventurenAsync(IEnumerable<int> inventurIds);

    /// <summary>
    /// Kampagnen-Personen verwalten (Anlegen beim Import, Umbenennen, Löschen).
    /// </summary>
    Task<List<SharedModels.Lager.Inventur.Kampagne.InventurKampagnePerson>> GetInventurKampagnePersonenAsync(int kampagneId);
    /// <summary>
    /// Called on import and when people are created by hand; returns the stored person with its
    /// server ID.
    /// </summary>
    Task<SharedModels.Lager.Inventur.Kampagne.InventurKampagnePerson> InsertInventurKampagnePersonAsync(SharedModels.Lager.Inventur.Kampagne.InventurKampagnePerson person);
    /// <summary>
    /// Keyed by campaign and person, so a person ID from another campaign does not match; false
    /// means no row was changed.
    /// </summary>
    Task<bool> UpdateInventurKampagnePersonNameAsync(int kampagneId, int personId, string name);
    /// <summary>
    /// False means no matching row for this campaign/person pair.
    /// </summary>
    Task<bool> DeleteInventurKampagnePersonAsync(int kampagneId, int personId);

    /// <summary>
    /// Kampagnen-Zuweisungen lesen (Verantwortlichkeits-Matrix im Kampagnen-Detail).
    /// </summary>
    Task<List<SharedModels.Lager.Inventur.Kampagne.InventurKampagnePlatzZuweisung>> GetInventurKampagneZuweisungenAsync(int kampagneId);

    /// <summary>
    /// Batch-Re-Zuweisung: personId null = Person von den Plätzen lösen (zurück auf "noch nicht zugewiesen").
    /// Liefert die Anzahl geänderter Zuweisungen.
    /// </summary>
    Task<int> UpdateInventurKampagneZuweisungAsync(int kampagneId, IEnumerable<int> lagerortIds, int? personId);

    /// <summary>
    /// Kampagnen-Verantwortlichen wechseln (Klartextname wird mitgegeben).
    /// </summary>
    Task<bool> UpdateInventurKampagneVerantwortlichAsync(int kampagneId, Guid verantwortlichVon, string verantwortlichVonName);

    /// <summary>
    /// Kampagnen-Protokoll lesen.
    /// </summary>
    Task<List<SharedModels.Lager.Inventur.Kampagne.InventurKampagneProtokollEintrag>> GetInventurKampagneProtokollAsync(int kampagneId);

    /// <summary>Protokoll-Eintrag anlegen (Person umbenennen, Zuordnung ändern, Wieder-Öffnen, ...).</summary>
    Task<SharedModels.Lager.Inventur.Kampagne.InventurKampagneProtokollEintrag> InsertInventurKampagneProtokollAsync(SharedModels.Lager.Inventur.Kampagne.InventurKampagneProtokollEintrag eintrag);

    /// <summary>
    /// Setzt eine abgeschlossene Kampagne wieder auf "im Gange" und legt den Protokoll-Eintrag an.
    /// Liefert false, wenn die Kampagne zwischenzeitlich nicht mehr im erwarteten Status ist.
    /// </summary>
    Task<bool> UpdateInventurKampagneWiederOeffnenAsync(int kampagneId, SharedModels.Lager.Inventur.Kampagne.InventurKampagneProtokollEintrag eintrag);

    /// <summary>
    /// Für die angegebenen Inventuren die jüngste Position-Änderung holen (= "letzte Zählung"
    /// der Kampagnen-Übersicht). Inventuren ohne Position fehlen im Ergebnis.
    /// </summary>
    Task<System.Collections.Generic.Dictionary<int, DateTime>> GetLetzteZaehlungJeInventurAsync(IEnumerable<int> inventurIds);

    /// <summary>
    /// Alle bewertungsrelevanten Felder der Positionen für die angegebenen Inventuren.
    /// </summary>
    /// <param name="inventurIds">Lagerplatz-Inventur-IDs, fuer die Positionen vom Server geholt werden.</param>
    Task<List<SharedModels.Lager.Inventur.Kampagne.InventurPositionBewertung>> GetInventurPositionBewertungenAsync(IEnumerable<int> inventurIds);

    /// <summary>
    /// Schreibt den erfassten EK-Netto-Wert einer Inventur-Position zurück.
    /// </summary>
    /// <param name="positionId">Server-ID der Inventur-Position.</param>
    /// <param name="ekNetto">Erfasster EK-Netto-Wert; Null = nicht überschreiben.</param>
    Task<bool> UpdateInventurPositionBewertungAsync(int positionId, decimal? ekNetto);

    /// <summary>
    /// Alle Lagerbestände (alle Artikel) an einem Lager-Platz laden — für die bearbeitbare Sicht
    /// im Platz-Details-Dialog.
    /// </summary>
    Task<List<Lagerbestand>> GetLagerbestaendeByLagerortAsync(int firmaId, int lagerortId);

    /// <summary>
    /// ALLE Lagerplatz-Zeilen (bestand_id) mit Bestand an einem Lager-Platz laden — auch Duplikate.
    /// GetLagerbestaendeByLagerortAsync liefert je (Firma, Artikel, Lagerplatz) nur die juengste Zeile.
    /// </summary>
    Task<List<Lagerbestand>> GetAlleLagerbestaendeByLagerortAsync(int firmaId, int lagerortId);

    /// <summary>
    /// Artikel + Lagerort-Suche fuer den „+ Artikel“-Button im Platz-Details-Dialog.
    /// </summary>
    Task<List<Lagerbestand>> SearchArtikelLagerorteAsync(int firmaId, string suchbegriff, int limit = 100);

    /// <summary>
    /// Liefert für jeden Lagerplatz die Anzahl Inventur-Positionen.
    /// </summary>
    Task<Dictionary<int, int>> GetInventurPositionenJeLagerortAsync(int firmaId);

    /// <summary>
    /// Alle Inventur-Lauf-Köpfe eines Mandanten laden — auch abgeschlossene.
    /// </summary>
    Task<List<LagerplatzInventur>> GetInventurKoepfeFuerStandAsync(int firmaId);

    // -- e) Duplikat-Bereinigung bestehender Daten ---------------------

    /// <summary>
    /// Bereinigt doppelte JTL-Lagerbestandszeilen je (Artikel, Lagerplatz) eines Mandanten.
    /// Liefert die Anzahl bereinigter Dubletten und die Mengenkorrektur.
    /// </summary>
    Task<(int dubletten, long mengeKorrektur)> CleanupJtlLagerDuplikateAsync(int firmaId, bool alleBestaendeWerdenNeuGeschrieben = false, CancellationToken ct = default);

    /// <summary>
    /// Bereinigt doppelte Lagerbestandszeilen eines Mandanten.
    /// </summary>
    Task<long> DeduplicateLagerbestandAsync(int firmaId, CancellationToken ct = default);
    #endregion
}
