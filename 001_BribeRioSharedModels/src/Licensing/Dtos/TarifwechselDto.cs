namespace BribeRio.SharedModels.Licensing.Dtos;

/// <summary>
/// Ergebnis eines Tarifwechsels: neues Paket, Benutzerzahl, Zahlweise und die faelligen Betraege in Cent.
/// </summary>
public sealed record TarifwechselDto(
    Guid Id,
    string Paket,
    int Benutzer,
    int Zahlweise,
    long FaelligJetztCent,
    long NaechsterBetragCent,
    string Waehrung,
    bool Downgrade,
    DateTime WirksamAm,
    DateTime Periodenende,
    string Status,
    string? Hinweis = null);
