/*
 * Holds proposed master data for creating a new customer with its contact persons, as an immutable
 * record set only through object initializers. Every scalar property is nullable, so anything not
 * proposed stays null.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Vorgeschlagene Stammdaten fuer die Anlage eines neuen Kunden,
/// einschliesslich der Ansprechpartner.
/// </summary>
public sealed record KundeVorschlagDaten
{
    public string? Firmenname { get; init; }
    public string? FirmaNameZusatz { get; init; }
    public string? Anrede { get; init; }
    public string? Titel { get; init; }
    public string? Vorname { get; init; }
    public string? Nachname { get; init; }
    public string? Strasse { get; init; }
    public string? Plz { get; init; }
    public string? Ort { get; init; }
    public string? Land { get; init; }
    public string? Bundesland { get; init; }
    public string? UstIdNr { get; init; }
    public string? Steuernummer { get; init; }
    public string? Email { get; init; }
    public string? EmailRechnung { get; init; }
    public string? Telefon { get; init; }
    public string? Telefon2 { get; init; }
    public string? Fax { get; init; }
    public string? Website { get; init; }
    /// <summary>
    /// Three states: null means nothing was stated, which differs from an explicit false.
    /// </summary>
    public bool? IstUnternehmer { get; init; }
    public string? Sprache { get; init; }
    public string? Waehrung { get; init; }
    /// <summary>
    /// Null means no term was proposed; no range check applies, so zero or negative values pass
    /// unchanged.
    /// </summary>
    public int? ZahlungszielTage { get; init; }
    public string? Zahlungsbedingung { get; init; }
    public string? Kundengruppe { get; init; }
    public string? LeitwegId { get; init; }
    public string? ERechnungEmail { get; init; }
    public string? Registergericht { get; init; }
    public string? Registernummer { get; init; }
    public string? Notiz { get; init; }
    /// <summary>
    /// Starts as an empty array, so callers can enumerate it without a null check unless an
    /// initializer assigns null.
    /// </summary>
    public IReadOnlyList<KundeVorschlagAnsprechpartner> Ansprechpartner { get; init; }
        = System.Array.Empty<KundeVorschlagAnsprechpartner>();
}
