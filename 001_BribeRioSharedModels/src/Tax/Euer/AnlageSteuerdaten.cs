/*
 * Holds the reviewed asset tax data that is stored as JSON on register assets and documents, plus
 * the result types of parsing it and computing acquisition and usage from it.
 * AnlageSteuerdatenQuelle splits the data into two parts: Jahre, which it copies from the
 * document, and everything else, which it treats as the acquisition decision.
 */
using BribeRio.SharedModels.Enums;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Strukturierte, geprüfte Angaben zur Zuordnung und Nutzung einer Anlage.
/// </summary>
public sealed class AnlageSteuerdaten
{
    /// <summary>
    /// Valid data defaults to 1, while the error markers written by both sources use SchemaVersion
    /// 0.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public AnlageGueterart Gueterart { get; set; }
    public AnlageVermoegenszuordnung Vermoegenszuordnung { get; set; }
    public AnlageUmsatzsteuerZuordnung UmsatzsteuerZuordnung { get; set; }
    public decimal BetrieblicheNutzungProzent { get; set; }
    public decimal VorsteuerAbzugBetrieblichProzent { get; set; }

    /// <summary>Explizit geprüfte Grundstücksbasis. Ohne sie wird niemals geraten.</summary>
    public decimal? GepruefteAnschaffungskostenNetto { get; set; }
    /// <summary>
    /// For land (Grundstueck), this gross value and its difference to the net value must match the
    /// register asset's Bemessungsgrundlage and NichtAbziehbareUst, or the asset is blocked.
    /// </summary>
    public decimal? GepruefteAnschaffungskosten { get; set; }
    public decimal? GepruefteAbziehbareVorsteuer { get; set; }
    public DateTime? Zuordnungsdatum { get; set; }
    public string Nachweis { get; set; } = string.Empty;
    /// <summary>
    /// This is the only part that is taken from the document into the register copy; any difference
    /// in the other properties counts as a different acquisition decision.
    /// </summary>
    public List<AnlageNutzungsjahr> Jahre { get; set; } = [];
}

/// <summary>
/// One entry holds the checked usage values for one calendar year, which is why Ereignisse refuses
/// ranges shorter than a full year.
/// </summary>
public sealed class AnlageNutzungsjahr
{
    public int Jahr { get; set; }
    public decimal BetrieblicheNutzungProzent { get; set; }
    public AnlageNutzungsbewertung Bewertung { get; set; }
    public decimal? AbschreibungGesamt { get; set; }
    public decimal? LaufendeKostenGesamt { get; set; }

    public decimal? GepruefterNutzungswert { get; set; }

    public bool KostenabgleichBestaetigt { get; set; }
    public bool Geprueft { get; set; }
    public bool UstPeriodenVollstaendigBestaetigt { get; set; }

    public List<AnlageUstNutzungsmonat> UstMonate { get; set; } = [];
    public string Nachweis { get; set; } = string.Empty;
}

public sealed class AnlageUstNutzungsmonat
{
    public int Monat { get; set; }
    public decimal? Bemessungsgrundlage { get; set; }
    /// <summary>
    /// The rate defaults to 19 when the JSON omits it.
    /// </summary>
    public decimal Steuersatz { get; set; } = 19m;
}

public sealed class AnlageSteuerdatenPruefung
{
    public AnlageSteuerdaten? Daten { get; init; }
    public string? Fehler { get; init; }
    /// <summary>
    /// A result is only usable when data is present and no error is set, so data that comes with an
    /// error still counts as not computable.
    /// </summary>
    public bool IstBerechenbar => Daten is not null && Fehler is null;
}

public sealed class AnlageErwerbErgebnis
{
    public string? Fehler { get; init; }
    /// <summary>
    /// Unlike the parse result, this depends on Fehler alone, so the amounts are read only when no
    /// error is set.
    /// </summary>
    public bool IstBerechenbar => Fehler is null;
    public decimal AbziehbareVorsteuer { get; init; }
    public decimal AnschaffungskostenNetto { get; init; }
    public decimal Anschaffungskosten { get; init; }
    public bool IstBetriebsvermoegen { get; init; }
    public decimal PrivateKapitalbewegung { get; init; }
}

public sealed class AnlageNutzungErgebnis
{
    public string? Fehler { get; init; }
    public bool IstBerechenbar => Fehler is null;
    public decimal Nutzungsentnahme { get; init; }
    public decimal BetrieblicheAfa { get; init; }
    public decimal BetrieblicheLaufendeKosten { get; init; }
    public decimal Umsatzsteuer { get; init; }
    public IReadOnlyList<AnlageUstNutzungsmonat> UstMonate { get; init; } = [];
}

public sealed class AnlageSteuerdatenQuellenErgebnis
{
    /// <summary>
    /// Rejected assets stay in this list with an error marker in their JSON; Fehler holds the
    /// matching messages.
    /// </summary>
    public List<Anlagegut> Anlagen { get; init; } = [];
    public List<string> Fehler { get; init; } = [];
}
