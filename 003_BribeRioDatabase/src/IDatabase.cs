using BribeRio.SharedModels;
using BribeRio.SharedModels.Ebay.Vorlagen;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using BribeRio.SharedModels.Web;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    /// <summary>
    /// The default members below return a faulted task built with Task.FromException. The
    /// NotSupportedException therefore surfaces only when the task is awaited, not at the call
    /// itself. Stores that support the operation override them.
    /// </summary>
    public interface IKundenRepository : IVersandKundenZugriff
    {
        // --- KUNDEN: ALLGEMEIN ---
        Task<ObservableCollection<Kunde>> GetKundenAsync();
        Task<Kunde> AddKundeAsync(Kunde kunde);
        Task<bool> UpdateKundeASync(Kunde kunde);
        Task<bool> DeleteKundeAsync(Kunde kunde);
        Task<IReadOnlyList<Kunde>> GetKundenByIdsAsync(IReadOnlyCollection<int> ids);
        Task<IEnumerable<Kunde>> GetKundenIDAndAenderungsdatumAsync();
        Task<List<Kunde>> GetPagedKundenAsync(int page, int pageSize);
        /// <summary>
        /// A call with only page and pageSize binds to the two-parameter overload above, not to
        /// this one with search left null. Both must therefore return the same page for an
        /// unfiltered query.
        /// </summary>
        Task<List<Kunde>> GetPagedKundenAsync(int page, int pageSize, string? search = null);
        Task<List<Kunde>> GetNeuesteKundenAsync(int max);
        Task<int> GetKundenCountAsync();
        /// <summary>
        /// The same overload rule applies here: GetKundenCountAsync() and GetKundenCountAsync(null)
        /// are separate methods and have to agree.
        /// </summary>
        Task<int> GetKundenCountAsync(string? search);
        Task<Kunde?> GetKundenByNameAsync(string? vorname, string nachname, string? anrede, int firma_id);
        Task<Kunde?> GetKundeByKundenNrAsync(string kundenNr, int firma_id);
        Task<string> GetNextKundenNrAsync(int firma_id);
        Task<ObservableCollection<Kunde>> FindSimilarKundenAsync(int firma_id, string? name, string? strasse, string? plz, string? stadt);
        Task InsertOrUpdateAsync(Kunde kunde);
        Task DeleteAsync(int kundeId);

        // Kundengruppen als Zuordnung für die Sammelbearbeitung (pro Kunde)
        Task<IReadOnlyList<KundengruppeZuordnung>> GetKundengruppenZuordnungAsync()
            => Task.FromException<IReadOnlyList<KundengruppeZuordnung>>(
                new NotSupportedException("GetKundengruppenZuordnungAsync wird von dieser Datenbank nicht unterstuetzt."));

        // Sammel-Zuordnung einer Kundengruppe an die gewaehlten Kunden. Liefert die Anzahl
        Task<int> UpdateKundengruppeAsync(IReadOnlyCollection<int> kundenIds, string? kundengruppe)
            => Task.FromException<int>(
                new NotSupportedException("UpdateKundengruppeAsync wird von dieser Datenbank nicht unterstuetzt."));

        // --- ANSPRECHPARTNER (Kontaktpersonen eines Kunden) ---
        Task<List<KundenAnsprechpartner>> GetAnsprechpartnerAsync(int kundeId);
        Task<List<KundenAnsprechpartner>> GetAlleAnsprechpartnerAsync();
        Task<KundenAnsprechpartner> AddAnsprechpartnerAsync(KundenAnsprechpartner kontakt);
        Task<KundenAnsprechpartner> UpdateAnsprechpartnerAsync(KundenAnsprechpartner kontakt);
        Task DeleteAnsprechpartnerAsync(int id);

        // --- LIEFERADRESSEN (mehrere Lieferadressen je Kunde) ---
        Task<KundeLieferadresse> AddLieferadresseAsync(KundeLieferadresse adresse);
        Task<KundeLieferadresse> UpdateLieferadresseAsync(KundeLieferadresse adresse);
        Task DeleteLieferadresseAsync(int id);

        // Mahnstopp-Bemerkung eines Kunden speichern
        Task<bool> UpdateMahnstoppBemerkungAsync(int kundeId, string? bemerkung)
            => Task.FromException<bool>(
                new NotSupportedException("UpdateMahnstoppBemerkungAsync wird von dieser Datenbank nicht unterstuetzt."));
    }
    /// <summary>
    /// GetDienstleistungsIdsAsync faults with NotSupportedException when awaited unless overridden.
    /// GetArtikelNummernAsync is built on GetProdukteByColumnAsync and works without an override.
    /// </summary>
    public interface IProdukteRepository : IVersandProduktZugriff
    {
        // --- PRODUKTE: ALLGEMEIN ---
        Task<ObservableCollection<Produkt>> GetProdukteAsync();

        // Alle Produkte mit Stammdaten für den Export
        Task<List<Produkt>> GetProdukteFuerExportAsync();
        // Inventur: die hinterlegten Nettopreise der angegebenen Produkte
        Task<IReadOnlyDictionary<int, ProduktPreisNetto>> GetProduktPreiseByIdsAsync(IEnumerable<int> produktIds);
        Task<Produkt> AddProduktAsync(Produkt produkt);
        Task<bool> UpdateProduktAsync(Produkt produkt);
        Task<bool> DeleteProduktAsync(Produkt produkt);
        // Loescht einen Artikel samt Bestand.
        Task<ProduktLoeschErgebnis> DeleteProduktMitBestandAsync(Produkt produkt);
        // Setzt produkte.fuer_website an den markierten Artikeln gesammelt.
        Task UpdateFuerWebsiteAsync(IReadOnlyCollection<int> produktIds, bool fuerWebsite);
        // Markiert den abgeglichenen Webdatenbank-Stand an den uebergebenen Produkten.
        Task UpdateWebsiteStandAsync(IReadOnlyCollection<int> produktIds, bool? websiteAktiv, DateTime gemessenAmUtc);

        // Sammelwechsel der Artikelkategorie an den markierten Artikeln;
        // Rueckgabe: Zahl der geaenderten Zeilen.
        // kategorieId = null entfernt die Zuordnung.
        Task<int> UpdateKategorieAsync(IReadOnlyCollection<int> produktIds, int? kategorieId);
        // Vater einstellen oder entfernen. vaterProduktId = null entfernt die Zuordnung.
        // Rueckgabe: true bei geaenderten Zeilen.
        Task<bool> UpdateVaterProduktAsync(int produktId, int? vaterProduktId);

        // Geprufte eBay-Stammdaten am Produkt sichern.
        Task<bool> UpdateEbayStammdatenAsync(int produktId, ProduktEbayStammdaten werte);

        // Sichert, ob zu einem Artikel eine eBay-Vorlage vorhanden ist.
        Task<bool> UpdateEbayVorlageVorhandenAsync(int produktId, bool vorhanden);

        // Anzahl aller Produkte
        Task<int> GetProdukteCountAsync();

        // Anzahl aller Produkte (optional gefiltert)
        Task<int> GetProdukteCountAsync(string? search);

        // Paginierung: Liefert eine Seite quer über alle Produkte (optional gefiltert)
        Task<List<Produkt>> GetPagedProdukteAsync(int page, int pageSize, string? search = null);

        // Liefert einen Summary-Satz (ID, Aenderungsdatum) aller Produkte der aktuellen Firma
        Task<IEnumerable<Produkt>> GetProduktIDandAnderungsdatumAsync();

        Task InsertOrUpdateAsync(Produkt produkt);
        /// <summary>
        /// DeleteAsync(int) has the same signature in IKundenRepository. A class serving both
        /// repositories gets one shared method unless it implements them explicitly, and then a
        /// customer id and a product id would reach the same body.
        /// </summary>
        Task DeleteAsync(int produktId);
        Task<Produkt?> GetByArtikelNrAsync(string artikelNr);
        /// <summary>
        /// Unlike InsertOrUpdateAsync, this returns the stored product, so callers that need the
        /// resulting record use this variant.
        /// </summary>
        Task<Produkt> AddOrUpdateAsync(Produkt produkt);
        Task<Produkt?> GetLastEbayProduktByImportdatum();
        Task<Produkt> UpdateProduktBySpalteAsync(string newText, Produkt item);

        // --- WEB: PRODUKTE: ALLGEMEIN ---
        Task<ObservableCollection<ProduktWebsite>> GetProdukteWebAsync();

        // Anzahl aller Produkte Web
        Task<int> GetProdukteCountTotalWebPageAsync();

        // Paginierung Web-Produkte: PagedResult liefert die kommenden X Produkte die geladen werden sollen
        Task<PagedResult<ProduktWebsite>> GetProdukteWebPageAsync(
             int page,
             int pageSize,
             string? search = null,
             bool hideSoldOut = false
         );

        Task<bool> DeleteProduktWebAsync(ProduktWebsite produkt);
        Task<ProduktWebsite> UpdateProduktWebAsync(ProduktWebsite produkt);
        Task<ProduktWebsite> AddProduktWebAsync(ProduktWebsite produkt);
        Task<ProduktWebsite> UpdateProduktWebOnlyHerstellerAsync(ProduktWebsite item);
        Task<ProduktWebsite> UpdateProduktWebOnlyHerstellerNummerAsync(ProduktWebsite item);
        Task<ProduktWebsite> UpdateProduktWebOnlyPreisMargeAsync(ProduktWebsite item);
        Task<ObservableCollection<WebEbayFeedbackEntry>> GetBewertungenWebAsync();
        /// <summary>
        /// The default GetArtikelNummernAsync passes "ArtikelNr" here, so implementations must
        /// accept that column name. It drops null and whitespace entries but keeps duplicates,
        /// which a duplicate check depends on.
        /// </summary>
        Task<ObservableCollection<string>> GetProdukteByColumnAsync(string columnName);
        //zum Serialeditor
        Task<Produkt?> GetProduktByArtikelNr(string artikelNr);

        // Dubletten in produkte.artikel_nr eines Mandanten entfernen.
        Task<(int Quelltexte, int Gruppen, long Geloeschte, int Umgehaengt, int Behalten, int Unberuehrt, string Ende, string Protokoll)>
            RemoveDuplicateProdukteByArtikelNrAsync(int firmaId, System.Threading.CancellationToken ct = default);

        // Die Ids der Artikel, die Dienstleistungen sind.
        Task<System.Collections.Generic.HashSet<int>> GetDienstleistungsIdsAsync()
            => Task.FromException<System.Collections.Generic.HashSet<int>>(
                new NotSupportedException("Dieser Datenzugang nennt die Dienstleistungen der Artikel nicht."));

        // Alle nicht leeren Artikelnummern, z. B. für den Duplikats-Check.
        async Task<List<string>> GetArtikelNummernAsync()
            => (await GetProdukteByColumnAsync("ArtikelNr")).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
    }
    /// <summary>
    /// UpdateKundengruppenAsync and UpdateCommunityKiAsync fault with NotSupportedException by
    /// default. Every other member here must be implemented.
    /// </summary>
    public interface IEinstellungenRepository
    {
        Task<Firma_EinstellungenModel> GetEinstellungenAsync();
        /// <summary>
        /// This overload takes firma_id as long, while the other repositories pass firma ids as
        /// int.
        /// </summary>
        Task<Firma_EinstellungenModel> GetEinstellungenAsync(long firma_id);
        Task UpdateEinstellungenAsync(Firma_EinstellungenModel einstellungen);
        Task<ObservableCollection<LogoItemModel>> SaveOrUpdateFieldLogo(ObservableCollection<LogoItemModel> logoItems);
        Task<ObservableCollection<LogoItemModel>> GetLogos();
        Task<RechnungConfig> SaveOrUpdateFieldRechnungConfig(RechnungConfig cfg);

        // neue eBay-Vorlagen speichern
        Task UpdateEbayVorlage1(EbayVorlage1Model ebayVorlage1);
        Task UpdateEbayVorlage2(EbayVorlage2Model ebayVorlage2);
        Task UpdateEbayVorlage3(object model_3);

        // E-Mail-Konfiguration
        Task UpdateEmailConfig(EmailConfig emailConfig);

        // App-Konfiguration
        Task UpdateAppConfigAsync(AppConfig appConfig);

        // Die Firmenvorgabe der Speicherorte je Schluessel setzen.
        // Liefert die geaenderte Firma-Konfiguration.
        Task<BribeRio.SharedModels.AppConfig> UpdateSpeicherorteFirmaAsync(
            System.Collections.Generic.IReadOnlyDictionary<BribeRio.SharedModels.Speicherorte.SpeicherortArt, string> neu,
            string arbeitsplatz, string benutzer, bool nurLeereFuellen = false);

        // Startseitenblock-Vorgabe speichern.
        Task UpdateStartseiteBlockVorgabeAsync(StartseitenBlockVorgabe startseiteBlockVorgabe);
        Task UpdateKundengruppenAsync(List<string> katalog, string standard)
            => Task.FromException(new NotSupportedException("UpdateKundengruppenAsync wird von dieser Datenbank nicht unterstuetzt."));

        // Community-KI-Einstellungen speichern; Rueckgabe: die gespeicherte Zeile.
        Task<BribeRio.SharedModels.Community.CommunityKiEinstellungen?> UpdateCommunityKiAsync(
            bool? firmaErlaubt, Guid benutzer, bool? zustimmung)
            => Task.FromException<BribeRio.SharedModels.Community.CommunityKiEinstellungen?>(
                new NotSupportedException("UpdateCommunityKiAsync wird von dieser Datenbank nicht unterstuetzt."));

        Task UpdateFreigabeWorkflowConfigAsync(FreigabeWorkflowConfig freigabeWorkflowConfig);
    }

    public interface IBenutzerFirmaRepository
    {
        // Benutzer Verwaltung
        Task<ObservableCollection<BenutzerFirma>> GetBenutzerFirmenAsync();
        Task DeleteBenutzerFirmaAsync(BenutzerFirma model);
        Task SetAktivAsync(int id, bool aktiv);
        Task UpdateLizenzkeyAsync(int id, string lizenzkey);
        // Stammdaten eines Firmenmitglieds aktualisieren.
        Task<bool> UpdateStammdatenAsync(int id, string vorname, string nachname, string notiz,
            string? einladungsadresse = null, string? telefon = null);

        /// <summary>
        /// Without a rolle argument the new member is created with the role "Mitarbeiter".
        /// </summary>
        Task<BenutzerFirma> AddNewUserAsync(Guid userId, string email, int firma_id, string rolle = "Mitarbeiter");
        Task<BenutzerFirma> UpdateUserAsync(BenutzerFirma bearbeitet);

        Task<BenutzerFirma> AddNewUserByEmailAsync(string email, int firma_id, string? lizenzkey = null);
        Task<bool> ExistsForEmailAsync(string email, int firma_id);
        // Sucht den Lizenzkey einer offenen Einladung zu einer E-Mail ueber alle Firmen.
        Task<string?> GetInviteLizenzkeyByEmailAsync(string email);

        /// <summary>
        /// Ändert die eigene Login-Kennung (<paramref name="newIdentifier"/>)
        /// nach Bestaetigung mit dem bisherigen Passwort.
        /// </summary>
        Task<LoginKennungErgebnis> ChangeOwnLoginIdentifierAsync(
            Guid userId, string currentPassword, string newIdentifier);

        // Setzt das Passwort eines Firmenmitglieds durch den Admin.
        Task<PasswortSetzenErgebnis> SetzePasswortAlsAdminAsync(
            int firmenBenutzerId, string neuesPasswort);

        // Aktualisiert die Berechtigungen (Jsonb) eines Benutzers
        Task<BenutzerFirma> UpdateUserPermissionsAsync(BenutzerFirma benutzer);

        // Setzt die PIN fuer die schnelle Anmeldung.
        Task UpdatePinAsync(Guid userId, string pin);

        // Entfernt die PIN eines Firmenmitglieds durch den Admin.
        Task<PinEntfernenErgebnis> EntfernePinAlsAdminAsync(int firmenBenutzerId);

        // Eigene PIN des angemeldeten Nutzers.
        Task<bool> HatEigenePinAsync();
        Task<PinPruefung> PruefeEigenePinAsync(string pin);
        Task<PinPruefung> SetzeEigenePinAsync(string bisherige, string neue);
        /// <summary>
        /// By default LegeLokalenBenutzerAnAsync returns the NichtLokal result instead of faulting,
        /// so callers get a value to branch on from stores without local users.
        /// </summary>
        Task<BenutzerAnlegenErgebnis> LegeLokalenBenutzerAnAsync(LokalerBenutzerNeu neu)
            => Task.FromResult(BenutzerAnlegenErgebnis.NichtLokal);
    }

    public interface ITextBausteineRepository
    {
        Task<ObservableCollection<DokumentBausteinModel>> GetTextBausteineAsync();
        Task<DokumentBausteinModel> GetByIdAsync(int id);
        Task<DokumentBausteinModel> AddTextBausteinAsync(DokumentBausteinModel text);
        Task<DokumentBausteinModel> UpdateTextBausteinAsync(DokumentBausteinModel item);
        Task DeleteTextBausteinAsync(int id);

        /// <summary>
        /// Ersetzt allein die Übersetzungen eines Bausteins.
        /// </summary>
        Task<bool> UpdateUebersetzungenAsync(int id, string uebersetzungen)
            => Task.FromException<bool>(
                new NotSupportedException("UpdateUebersetzungenAsync wird von dieser Datenbank nicht unterstuetzt."));
    }

    /// <summary>
    /// Unlike the other optional members in these interfaces, the default ZaehleJeObjektAsync does
    /// not fault. It returns a completed task whose result is null, so callers must read a null
    /// dictionary as "counts not available", not as zero comments.
    /// </summary>
    public interface IKommentareRepository
    {
        Task<ObservableCollection<KommentarModel>> GetKommentareAsync();
        Task<ObservableCollection<KommentarModel>> GetKommentareByObjektAsync(int objektId, string modul);
        /// <summary>
        /// GetByIdAsync(int) also appears in ITextBausteineRepository with a different return type,
        /// so a class implementing both interfaces needs an explicit interface implementation for
        /// at least one of them.
        /// </summary>
        Task<KommentarModel> GetByIdAsync(int id);
        Task<KommentarModel> AddKommentarAsync(KommentarModel kommentar);
        Task<KommentarModel> UpdateKommentarAsync(KommentarModel kommentar);
        Task DeleteKommentarAsync(int id);

        // Anzahl der Kommentare je Datensatz eines Moduls
        Task<IReadOnlyDictionary<int, int>>? ZaehleJeObjektAsync(string modul, System.Threading.CancellationToken ct = default)
            => Task.FromResult<IReadOnlyDictionary<int, int>>(null);
    }
}
