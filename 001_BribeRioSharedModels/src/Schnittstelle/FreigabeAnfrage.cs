using System.Collections.Generic;

namespace BribeRio.SharedModels.Schnittstelle;

/// <summary>
/// Eine Spalte einer Datenquelle mit SQL-Typ und den Kennzeichen
/// "Identität" und "berechnet".
/// </summary>
public sealed record SpaltenInfo(
    string Name,
    string SqlTyp,
    bool Identitaet = false,
    bool Berechnet = false);

/// <summary>
/// Was eine zu freigebende Datenquelle mitgeben muss – Quelle, Schema,
/// Tabelle, ob sie eine View und ob sie beschreibbar ist, ihre Spalten
/// sowie die anlegbaren und änderbaren Spalten.
/// </summary>
public sealed record FreigabeAnfrage(
    string Quelle,
    string Schema,
    string Tabelle,
    bool HatFirmaId,
    bool IstView,
    bool QuelleBeschreibbar,
    bool AdminSiehtEinkaufspreise,
    IReadOnlyList<SpaltenInfo> Spalten,
    IReadOnlyList<string> SpaltenAnlegen,
    IReadOnlyList<string> SpaltenAendern);
