namespace BribeRio.SharedModels.Enums;

public enum ZahlungsSaldoTyp
{
    /// <summary>
    /// Offen is 0 and the default. Values are implicit, so append new ones only after
    /// KeineForderung.
    /// </summary>
    Offen,
    Ausgeglichen,
    Ueberzahlung,
    /// <summary>Die zugehörige Forderung wurde abgelöst.</summary>
    Storniert,
    /// <summary>Die abgelöste Forderung war bereits ausgeglichen.</summary>
    KeineForderung
}
