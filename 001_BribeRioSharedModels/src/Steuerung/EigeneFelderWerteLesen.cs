using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>Auftrag, die Eigene-Felder-Werte einer Menge von Datensätzen zu lesen.</summary>
public sealed record EigeneFelderWerteLesenAuftrag
{
    /// <summary>
    /// Defaults to "Produkte", so an Auftrag that omits Modul targets products.
    /// </summary>
    public string Modul { get; init; } = "Produkte";
    /// <summary>
    /// Both selectors default to empty lists rather than null, so records can be requested by ID,
    /// by article number, or both.
    /// </summary>
    public IReadOnlyList<int> ProduktIds { get; init; } = [];
    public IReadOnlyList<string> ArtikelNummern { get; init; } = [];
    public IReadOnlyList<string> Schluessel { get; init; } = [];
    public bool MitText { get; init; }
}

/// <summary>Antwort auf den Wertelese-Auftrag.</summary>
public sealed record EigeneFelderWerteLesenAntwort
{
    public IReadOnlyList<EigenesFeldKurz> Felder { get; init; } = [];
    public IReadOnlyList<EigeneFelderArtikelWerte> Artikel { get; init; } = [];
    /// <summary>Wünsche, die gefordert wurden, aber keinem Datensatz auflösbar zugeordnet worden
    ///        sind (z.B. unbekannte Artikelnummer).</summary>
    public IReadOnlyList<string> NichtGefunden { get; init; } = [];
    /// <summary>
    /// Holds int IDs, whereas NichtGefunden holds strings such as article numbers.
    /// </summary>
    public IReadOnlyList<int> NichtGeliefert { get; init; } = [];
}

public sealed record EigenesFeldKurz
{
    public string Schluessel { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Defaults to "Freitext" when the sender leaves the type unset.
    /// </summary>
    public string Typ { get; init; } = "Freitext";
}

/// <summary>Die Eigene-Felder-Werte eines Datensatzes, mit Artikelnummer und Bezeichnung.</summary>
public sealed record EigeneFelderArtikelWerte
{
    public int ProduktId { get; init; }
    public string ArtikelNr { get; init; } = "";
    public string Bezeichnung { get; init; } = "";
    public string Hersteller { get; init; } = "";
    public string Beschreibung { get; init; } = "";
    /// <summary>Schlüssel → eingetragener Wert.</summary>
    public IReadOnlyDictionary<string, string> Werte { get; init; } = new Dictionary<string, string>();
}
