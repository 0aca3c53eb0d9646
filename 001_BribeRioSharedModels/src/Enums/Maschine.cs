/*
 * Five enums describe machines: operating status, usage, criticality, document category and
 * history action. All carry explicit values starting at 0, with German display texts.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Values are explicit, so members keep their numbers if reordered; InReparatur is 5 while
/// InWartung is 2.
/// </summary>
public enum MaschineStatus
{
    [Description("In Betrieb")]      InBetrieb = 0,
    [Description("Stillstand")]      Stillstand   = 1,
    [Description("In Wartung")]      InWartung = 2,
    [Description("Defekt")]          Defekt = 3,
    [Description("Außer Betrieb")]   AusserBetrieb = 4,
    [Description("In Reparatur")]    InReparatur  = 5,
}

/// <summary>
/// Arbeitsplatz is 3, after Sonstiges at 2; the display text of Kundenmaschine reads Kundenobjekt
/// rather than the member name.
/// </summary>
public enum MaschineVerwendung
{
    [Description("Eigengebrauch")]   Eigengebrauch = 0,
    [Description("Kundenobjekt")]    Kundenmaschine = 1,
    [Description("Sonstiges")]       Sonstiges = 2,
    [Description("Arbeitsplatz")]    Arbeitsplatz = 3,
}

/// <summary>
/// Criticality rises with the numeric value, from Niedrig 0 to Kritisch 3, so values can be
/// compared by size.
/// </summary>
public enum MaschineKritikalitaet
{
    [Description("Niedrig")]         Niedrig = 0,
    [Description("Mittel")]          Mittel = 1,
    [Description("Hoch")]            Hoch = 2,
    [Description("Kritisch")]        Kritisch = 3,
}

public enum MaschinenDokumentKategorie
{
    [Description("Bedienungsanleitung")] Bedienungsanleitung = 0,
    [Description("Schaltplan")]          Schaltplan = 1,
    [Description("Wartungsanleitung")]   Wartungsanleitung = 2,
    [Description("Prüfbericht")]         Pruefbericht = 3,
    [Description("Rechnung")]            Rechnung = 4,
    [Description("Servicebericht")]      Servicebericht = 5,
    [Description("Foto")]                Foto = 6,
    [Description("Sicherheitsdatenblatt")] Sicherheitsdatenblatt = 7,
    [Description("Sonstiges")]           Sonstiges = 8,
}

/// <summary>
/// Each history action has a fixed value, from 0 (Erstellt) to 8 (Kommentar).
/// </summary>
public enum MaschinenHistorieAktion
{
    [Description("Erstellt")]            Erstellt = 0,
    [Description("Bearbeitet")]          Bearbeitet = 1,
    [Description("Status geändert")]     StatusGeaendert = 2,
    [Description("Wartung durchgeführt")] WartungDurchgefuehrt = 3,
    [Description("Reparatur")]           Reparatur = 4,
    [Description("Material verbraucht")] MaterialVerbraucht = 5,
    [Description("Ersatzteil verbaut")]  ErsatzteilVerbaut = 6,
    [Description("Dokument hochgeladen")] DokumentHochgeladen = 7,
    [Description("Kommentar")]           Kommentar = 8,
}
