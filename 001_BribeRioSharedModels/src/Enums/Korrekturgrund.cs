namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Bezeichnet den Anlass einer Rechnungskorrektur.
/// </summary>
public enum Korrekturgrund
{
    /// <summary>
    /// Rechenfehler is 0 and so also what an unassigned reason holds; there is no separate "not
    /// set" value.
    /// </summary>
    Rechenfehler = 0,
    FalscherPreis = 1,
    FalscheMenge = 2,
    FalscherSteuersatz = 3,
    RabattSkontoNachtraeglich = 4,
    Warenruecksendung = 5,
    Stammdatenfehler = 6,
    Sonstiges = 7,
    /// <summary>
    /// Values 8 to 17 came after Sonstiges, so Sonstiges is not the last member and sorting by
    /// number does not put it at the end.
    /// </summary>
    KundenanschriftFalsch = 8,
    RechnungsanschriftFalsch = 9,
    LeistungsdatumFalsch = 10,
    LeistungNichtErbracht = 11,
    ReklamationOderMangel = 12,
    VersandkostenVergessen = 13,
    RechnungDoppeltErstellt = 14,
    AuftragStorniert = 15,
    ReklamationPreisminderung = 16,
    VergesseneLeistung = 17,

    /// <summary>Wert, der beim Lesen alter Dokumente ohne Korrekturgrund verwendet wird.</summary>
    LegacyUnbekannt = 99,
    Kulanz = 100,
}
