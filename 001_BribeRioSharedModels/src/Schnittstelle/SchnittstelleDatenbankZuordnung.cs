namespace BribeRio.SharedModels.Schnittstelle;

/// <summary>
/// Die Zuordnung einer Datenbank zu einer Firma unter einem Namen.
/// </summary>
public sealed record SchnittstelleDatenbankZuordnung(int FirmaId, string Datenbank, string Name);
