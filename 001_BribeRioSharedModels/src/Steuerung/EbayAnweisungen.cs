namespace BribeRio.SharedModels.Steuerung;

/// <summary>Was die listeEbay-Spalte zeigen soll.</summary>
public sealed record EbayListeAuftrag
{
    /// <summary>„Artikel" oder „Angebote".</summary>
    public string Ansicht { get; init; } = "";
    /// <summary>Durchsucht im Artikelmodus den Titel, in der Angebotsansicht zusätzlich Titel und Bezug.</summary>
    public string Suche { get; init; } = "";
    /// <summary>Artikelmodus: „kompakt" oder „details"; Angebotsansicht: „bild" oder „details".</summary>
    public string Format { get; init; } = "";
    public string Hinweis { get; init; } = "";
    public int? ProduktId { get; init; }
    public string Sortierung { get; init; } = "";
    public bool Absteigend { get; init; }
    /// <summary>
    /// Paging defaults to page 1 with 50 entries. Nothing here limits either value.
    /// </summary>
    public int Seite { get; init; } = 1;
    public int Anzahl { get; init; } = 50;
}

public sealed record EbayAngebotLesenAuftrag
{
    /// <summary>
    /// Each instance gets its own new EbayBezug, so Bezug is never null unless it is set to null.
    /// </summary>
    public EbayBezug Bezug { get; init; } = new();
    /// <summary>Von eBay neu holen statt aus der Liste im Arbeitsspeicher.</summary>
    public bool Frisch { get; init; }
    public string Beschreibung { get; init; } = "vorschau";
}

public sealed record EbayBildBereitstellenAuftrag
{
    public EbayBezug Bezug { get; init; } = new();
    /// <summary>
    /// Defaults to 1.
    /// </summary>
    public int Index { get; init; } = 1;
}
