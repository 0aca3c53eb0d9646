using BribeRio.SharedModels.Ebay;

namespace BribeRio.Database;

/// <summary>
/// Persistenzgrenze für Ebay-Angebote, Einstellungen, Hersteller, Gedächtniswerte, Protokoll,
/// Editorsperren und Angebotsvorlagen.
/// </summary>
public interface IEbayListingRepository
{
    /// <summary>Prüft, ob die Datenhaltung erreichbar ist.</summary>
    Task<bool> IstBereitAsync(CancellationToken ct = default);

    /// <summary>Bezeichnung des Ziels dieser Datenhaltung.</summary>
    string Ziel { get; }

    /// <summary>Liest die aktuelle Serverzeit.</summary>
    Task<DateTime> ServerzeitAsync(CancellationToken ct = default);

    /// <summary>Liest die Angebote, auf Wunsch einschließlich ausgeblendeter.</summary>
    Task<IReadOnlyList<EbayAngebotZeileModel>> AngeboteAsync(bool mitAusgeblendeten, CancellationToken ct = default);

    /// <summary>Liest ein einzelnes Angebot.</summary>
    Task<EbayAngebotZeileModel?> AngebotAsync(Guid id, CancellationToken ct = default);

    /// <summary>Speichert mehrere Angebote und liefert je Zeile ein Ergebnis.</summary>
    Task<IReadOnlyList<EbayAngebotSchreibergebnis>> AngeboteSpeichernAsync(IReadOnlyList<EbayAngebotSchreibauftrag> zeilen, bool uebernahme, string arbeitsplatz, CancellationToken ct = default);

    /// <summary>Ersetzt den Live-Stand gemäß Auftrag.</summary>
    Task<EbayLiveErsetzenErgebnis> LiveErsetzenAsync(EbayLiveErsetzenAuftrag auftrag, string arbeitsplatz, CancellationToken ct = default);

    /// <summary>Löscht ein Angebot, optional gegen die erwartete Version geprüft.</summary>
    Task<EbayAngebotLoeschergebnis> AngebotLoeschenAsync(Guid id, int? erwarteteVersion, CancellationToken ct = default);

    /// <summary>Räumt ausgeblendete Angebote, Protokolleinträge und Sperren auf.</summary>
    Task<EbayAufraeumErgebnis> AufraeumenAsync(CancellationToken ct = default);

    /// <summary>Liest den Zeitpunkt des letzten Abgleichs.</summary>
    Task<DateTime?> LetzterAbgleichUtcAsync(CancellationToken ct = default);

    /// <summary>Liest die Ebay-Werkzeugeinstellungen.</summary>
    Task<BribeRio.SharedModels.Ebay.EbayWerkzeugEinstellungenModel> EinstellungenAsync(CancellationToken ct = default);

    /// <summary>Speichert die Einstellungen optimistisch gesperrt gegen die erwartete Version.</summary>
    Task<EbayEinstellungenSchreibergebnis> EinstellungenSpeichernAsync(string datenJson, int erwarteteVersion, CancellationToken ct = default);

    /// <summary>Liest die Hersteller.</summary>
    Task<IReadOnlyList<EbayHerstellerModel>> HerstellerAsync(CancellationToken ct = default);

    /// <summary>Speichert einen Hersteller optimistisch gesperrt gegen die erwartete Version.</summary>
    Task<EbayHerstellerSchreibergebnis> HerstellerSpeichernAsync(EbayHerstellerModel hersteller, int erwarteteVersion, CancellationToken ct = default);

    /// <summary>Löscht einen Hersteller über seinen Schlüssel.</summary>
    Task HerstellerLoeschenAsync(string schluessel, CancellationToken ct = default);

    /// <summary>Liest einen Gedächtniswert, sofern er nicht älter als die angegebene Dauer ist.</summary>
    Task<string?> GedaechtnisLesenAsync(string schluessel, TimeSpan hoechstensAlt, CancellationToken ct = default);

    /// <summary>Schreibt einen Gedächtniswert unter dem angegebenen Schlüssel.</summary>
    Task GedaechtnisSchreibenAsync(string schluessel, string datenJson, CancellationToken ct = default);

    /// <summary>Schreibt einen Protokolleintrag für ein erstelltes Angebot.</summary>
    Task<EbayAngebotProtokollModel> ProtokollSchreibenAsync(EbayAngebotProtokollModel eintrag, CancellationToken ct = default);

    /// <summary>Liest höchstens die angegebene Anzahl Protokolleinträge.</summary>
    Task<IReadOnlyList<EbayAngebotProtokollModel>> ProtokollAsync(int hoechstens, CancellationToken ct = default);

    /// <summary>Übernimmt fehlende Protokolleinträge und Gedächtniswerte und liefert die Anzahl übernommener Angebote und Gedächtniswerte.</summary>
    Task<(int Angebote, int Gedaechtnis)> FehlendesUebernehmenAsync(IReadOnlyList<EbayAngebotProtokollModel> protokoll, IReadOnlyDictionary<string, string> gedaechtnis, CancellationToken ct = default);

    /// <summary>Setzt die Editorsperre dieser Sitzung für ein Angebot und liefert die gefundenen Sperren.</summary>
    Task<IReadOnlyList<EbayEditorSperre>> EditorSperreSetzenAsync(Guid angebotId, Guid sitzung, string arbeitsplatz, string benutzer, TimeSpan dauer, CancellationToken ct = default);

    /// <summary>Löst die Editorsperre dieser Sitzung für ein Angebot.</summary>
    Task EditorSperreLoesenAsync(Guid angebotId, Guid sitzung, CancellationToken ct = default);

    /// <summary>Liest die Editorsperren anderer Sitzungen.</summary>
    Task<IReadOnlyList<EbayEditorSperre>> FremdeEditorSperrenAsync(Guid sitzung, CancellationToken ct = default);

    /// <summary>Prüft, ob die Angebotsvorlagen verfügbar sind.</summary>
    Task<bool> AngebotsvorlagenBereitAsync(CancellationToken ct = default);

    /// <summary>Liest die Angebotsvorlagen.</summary>
    Task<IReadOnlyList<EbayAngebotsvorlageModel>> AngebotsvorlagenAsync(CancellationToken ct = default);

    /// <summary>Speichert eine Angebotsvorlage optimistisch gesperrt gegen die erwartete Version.</summary>
    Task<EbayAngebotsvorlageSchreibergebnis> AngebotsvorlageSpeichernAsync(EbayAngebotsvorlageModel vorlage, int erwarteteVersion, CancellationToken ct = default);

    /// <summary>Löscht eine Angebotsvorlage optimistisch gesperrt gegen die erwartete Version.</summary>
    Task<EbayAngebotsvorlageLoeschergebnis> AngebotsvorlageLoeschenAsync(Guid id, int erwarteteVersion, CancellationToken ct = default);

    /// <summary>Kennung der angemeldeten Firma; standardmäßig keine.</summary>
    public int? AngemeldeteFirmaId => null;
}
