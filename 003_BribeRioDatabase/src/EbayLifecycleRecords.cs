namespace BribeRio.Database;

/// <summary>Ergebnis des Speicherns der Ebay-Einstellungen.</summary>
public sealed record EbayEinstellungenSchreibergebnis(bool Gespeichert, int Version);

/// <summary>Ergebnis des Speicherns eines Ebay-Herstellers.</summary>
public sealed record EbayHerstellerSchreibergebnis(bool Gespeichert, int Version);

/// <summary>Ergebnis des Speicherns einer Ebay-Angebotsvorlage.</summary>
public sealed record EbayAngebotsvorlageSchreibergebnis(
    EbayAngebotsvorlageSchreibstatus Status,
    int Version,
    DateTime? GeaendertUtc
);

/// <summary>Ergebnis des optimistisch gesperrten Vorlagenlöschens.</summary>
public sealed record EbayAngebotsvorlageLoeschergebnis(bool Geloescht, int Version);

/// <summary>Ergebnis des Aufräumens: Anzahl entfernter ausgeblendeter Angebote, Protokolleinträge und Sperren.</summary>
public sealed record EbayAufraeumErgebnis(int Ausgeblendete, int Protokoll, int Sperren);

/// <summary>Editorsperre eines einzelnen Angebots mit Arbeitsplatz, Benutzer und verbleibender Dauer.</summary>
public sealed record EbayEditorSperre(
    Guid AngebotId,
    string Arbeitsplatz,
    string Benutzer,
    TimeSpan Restdauer
);
