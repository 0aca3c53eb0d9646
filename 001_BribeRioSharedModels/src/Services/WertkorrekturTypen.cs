global using WertkorrekturOriginalZeile = BribeRio.SharedModels.Services.MengenkorrekturOriginalZeile;

using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

// Die Originalzeile einer Wertkorrektur ist dieselbe wie die der Mengenkorrektur
// (MengenkorrekturOriginalZeile); der Name oben verweist auf sie.

/// <summary>Eingabe zu einer Position: der richtige Einzelpreis und, optional, die betroffene Menge.</summary>
public sealed record WertkorrekturEingabeZeile(string PositionId, decimal? RichtigerEinzelpreis, decimal? BetroffeneMenge);

/// <summary>Eine vorgeschlagene Wertkorrektur-Zeile zu einer Originalposition.</summary>
public sealed record WertkorrekturZeilenVorschlag(
    string OriginalPositionId,
    string Beschreibung,
    decimal Menge,
    decimal EinzelpreisDeltaNetto,
    decimal EinzelpreisDeltaBrutto,
    decimal UmsatzsteuerProzent,
    decimal SummeNetto,
    decimal SummeBrutto,
    string ArtikelNr,
    string Einheit);

/// <summary>Die Vorschläge, die Hinweise zu abgelehnten Eingaben und die Summen der Vorschläge.</summary>
public sealed record WertkorrekturErgebnis(
    IReadOnlyList<WertkorrekturZeilenVorschlag> Zeilen,
    IReadOnlyList<string> Hinweise,
    decimal SummeNetto,
    decimal SummeBrutto);

/// <summary>Die buchhalterische Minderung einer Pauschalposition.</summary>
public sealed class PauschalMinderungEingabe
{
    public PauschalMinderungModus Modus { get; init; }
    public decimal? Prozent { get; init; }
    public decimal? Korrekturbetrag { get; init; }
}

/// <summary>Die umgerechnete Eingabezeile oder, bei einem Fehler, nur die Meldungen.</summary>
public sealed record PauschalMinderungErgebnis(
    WertkorrekturEingabeZeile? EingabeZeile,
    IReadOnlyList<string> Hinweise,
    IReadOnlyList<KorrekturMeldung> Meldungen);

/// <summary>Eine vorgeschlagene Mengenkorrektur-Zeile mit ihren Summen.</summary>
public sealed class MengenkorrekturZeilenVorschlag
{
    public decimal UmsatzsteuerProzent { get; init; }
    public decimal SummeNetto { get; init; }
    public decimal SummeBrutto { get; init; }
}
