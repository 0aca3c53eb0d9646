namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// All three references are optional and may be null together. Nothing in this record requires one
/// of them to be set.
/// </summary>
public sealed record EbayBezug
{
    /// <summary>Beim Einstellen noch kein Wert; die Verknüpfung liegt auf der Website.</summary>
    public string? AngebotId { get; init; }

    /// <summary>Die dem Nutzer bekannte eBay-Nummer, mit der sich das Angebot öffnen lässt.</summary>
    public string? ItemId { get; init; }

    /// <summary>Im Editor ausgewählter Artikel, damit Verkaufsdaten auf den richtigen Artikel zielen.</summary>
    public int? ProduktId { get; init; }
}

/// <summary>Auftrag, nur den Bestand des erstellten Angebots neu zu lesen.</summary>
public sealed record EbayStatusAuftrag;
