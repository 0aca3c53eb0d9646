namespace BribeRio.SharedModels.Schnittstelle;

/// <summary>
/// Eine für eine Firma eingetragene Datenbank, die als Quelle von
/// Freigaben dienen darf (zusätzlich zur eigenen BribeRio-Datenbank).
/// </summary>
/// <param name="Id">Primärschlüssel</param>
/// <param name="FirmaId">Firma der Datenbank.</param>
/// <param name="Datenbank">SQL-Name, z. B. "zimmerei_muster".</param>
/// <param name="Name">Beschreibender Name.</param>
/// <param name="Beschreibbar">"nur lesbar" (false) oder "lesbar + beschreibbar" (true).</param>
/// <param name="Gesperrt">true = gesperrt.</param>
/// <param name="AngelegtAm">Anlagezeitpunkt.</param>
public sealed record SchnittstelleDatenbank(
    long Id,
    int FirmaId,
    string Datenbank,
    string Name,
    bool Beschreibbar,
    bool Gesperrt,
    DateTime AngelegtAm);
