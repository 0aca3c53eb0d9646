namespace BribeRio.SharedModels.Schnittstelle;

/// <summary>
/// Ein Zugang der externen Schnittstelle; er gehört zu genau einer Firma.
/// Die Sicht auf Einkaufspreise haftet am Zugang.
/// </summary>
/// <param name="Id">Primärschlüssel</param>
/// <param name="FirmaId">Firma des Zugangs.</param>
/// <param name="Name">Beschreibender Zugangsname.</param>
/// <param name="SchluesselHash">Hash des Zugangsschlüssels.</param>
/// <param name="SchluesselEnde">Die letzten Zeichen des Schlüssels zur Wiedererkennung in der Liste.</param>
/// <param name="Aktiv">false = gesperrt.</param>
/// <param name="GueltigBis">Verfall; null = kein Verfall.</param>
/// <param name="ErlaubteAdressen">Erlaubte Adressen; null oder leer = jede Adresse.</param>
/// <param name="TechnischerBenutzer">Der technische Benutzer des Zugangs.</param>
/// <param name="Einkaufspreise">Adminhaken: Spalten mit Einkaufspreisen sichtbar.</param>
/// <param name="AngelegtVon">Anlegender Benutzer.</param>
/// <param name="AngelegtAm">Anlagezeitpunkt.</param>
/// <param name="ZuletztBenutzt">Letzte Benutzung, sonst null.</param>
public sealed record SchnittstelleZugang(
    long Id,
    int FirmaId,
    string Name,
    string SchluesselHash,
    string SchluesselEnde,
    bool Aktiv,
    DateTime? GueltigBis,
    string? ErlaubteAdressen,
    Guid TechnischerBenutzer,
    bool Einkaufspreise,
    Guid AngelegtVon,
    DateTime AngelegtAm,
    DateTime? ZuletztBenutzt);
