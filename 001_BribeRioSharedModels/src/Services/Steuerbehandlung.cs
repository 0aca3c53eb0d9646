using BribeRio.SharedModels.Calculation;

namespace BribeRio.SharedModels.Services;

/// <summary>Die neue steuerliche Behandlung einer Steuerkorrektur: Satz, Kategorie und Befreiungsgrund.</summary>
public sealed class Steuerbehandlung
{
    public decimal Steuersatz { get; init; }
    public TaxCategory? Kategorie { get; init; }
    public string? Befreiungsgrund { get; init; }
}

/// <summary>Eine Zeile der Steuerkorrektur: die Altzeile mit negativer Menge oder die Neuzeile.</summary>
public sealed record SteuerkorrekturZeile(
    string Bezeichnung,
    decimal Menge,
    decimal EinzelpreisNetto,
    decimal Steuersatz,
    TaxCategory? Kategorie,
    string? Befreiungsgrund,
    bool Altzeile,
    string? PositionId,
    string ArtikelNr,
    string Einheit,
    decimal RabattProzent,
    decimal? EinzelpreisBrutto);

/// <summary>Was zu einer Steuerkorrektur festgehalten wird, samt Zustellung der bereinigten Rechnung.</summary>
public sealed class SteuerkorrekturDokumentation
{
    public bool IstVollstaendig { get; set; }
    public Steuerbehandlung? NeuBehandlung { get; set; }
    public string? Fall { get; set; }
    public DateTime? VersandZeitpunkt { get; set; }
    public string? VersandArt { get; set; }
    public string? VersandEmpfaenger { get; set; }
}
