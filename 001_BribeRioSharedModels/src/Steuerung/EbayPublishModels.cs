namespace BribeRio.SharedModels.Steuerung;

// Wahlmodelle mit den zur Artikeleinstellung am Marktplatz
// noetigen Feldwerten.

/// <summary>Eine waehlbare eBay-Kategorie.</summary>
/// <param name="Id">Kategorie-Kennung des Marktplatzes.</param>
/// <param name="Name">Anzeigename der Kategorie.</param>
/// <param name="Pfad">Pfaddarstellung der Kategorie.</param>
public sealed record EbayKategorieWahl(string Id, string? Name = null, string? Pfad = null);

/// <summary>Ein waehlbares Kategoriemerkmal mit endlichem Wertebereich.</summary>
/// <param name="Name">Anzeigename des Merkmals.</param>
/// <param name="Werte">Erlaubte Werte des Merkmals.</param>
public sealed record EbayMerkmalWahl(string Name, IReadOnlyList<string> Werte);

/// <summary>
/// Voreinstellungen des eBay-Preisvorschlags.
/// </summary>
public sealed record EbayPreisvorschlagWahl
{
    /// <summary>Preisvorschlaege sind aktiviert.</summary>
    public bool? Aktiv { get; init; }

    /// <summary>Betrag, ab dem Angebote angenommen werden.</summary>
    public decimal? AnnehmenAb { get; init; }

    /// <summary>Betrag, unter dem Angebote abgelehnt werden.</summary>
    public decimal? AblehnenUnter { get; init; }
}

/// <summary>
/// Geschaeftsrichtlinien eines eBay-Nutzerkontos, IDs wie eBay sie vergibt
/// (v.a. fuer die PFLICHT-Richtlinien der Inventory API).
/// </summary>
public sealed record EbayRichtlinienWahl
{
    /// <summary>Kennung der Versandrichtlinie.</summary>
    public string? VersandId { get; init; }

    /// <summary>Kennung der Zahlungsrichtlinie.</summary>
    public string? ZahlungId { get; init; }

    /// <summary>Kennung der Rueckgaberichtlinie.</summary>
    public string? RueckgabeId { get; init; }
}
