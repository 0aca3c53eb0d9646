namespace BribeRio.SharedModels
{
    /// <summary>
    /// Die Zahlungseingänge eines Belegs, getrennt in Zahlungen und Rechnungskorrekturen (beide positiv).
    /// Ein Wert-Typ, weil die Leser ihn mit default vorbelegen.
    /// </summary>
    public readonly record struct ZahlungseingangAufteilung(decimal Bezahlt, decimal Korrektur);
}
