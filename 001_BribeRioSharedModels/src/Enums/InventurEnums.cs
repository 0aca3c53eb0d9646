/*
 * Declares three enums for stocktaking: its kind, its status and a set of event kinds whose names
 * cover counts, devices, line locks, corrections and access. The first two carry German
 * Description texts; the event kinds carry none.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// No explicit values, so the members number 0 to 3 in declaration order, and inserting one shifts
/// every later value.
/// </summary>
public enum InventurTyp
{
    [Description("Jahresinventur")]             Jahresinventur,
    [Description("Stichtagsinventur")]          Stichtagsinventur,
    [Description("Zwischeninventur")]           Zwischeninventur,
    [Description("Permanente / zyklische Inventur")] PermanenteInventur
}

/// <summary>
/// Explicit values keep each number fixed whatever the member order, so Entwurf stays 5 although it
/// is listed last.
/// </summary>
public enum InventurStatus
{
    [Description("Offen")]                      Offen          = 0,
    [Description("In Bearbeitung")]             InBearbeitung  = 1,
    [Description("Abgeschlossen")]              Abgeschlossen  = 2,
    [Description("Storniert")]                  Storniert         = 3,
    [Description("Zur Prüfung freigegeben")]   ZurPruefung       = 4,
    [Description("Entwurf")]                   Entwurf           = 5,
}

/// <summary>
/// Numbering starts at 1, so the type's default value 0 matches no named member.
/// </summary>
public enum InventurEreignisArt
{
    ZaehlungEingetroffen   = 1,
    ZaehlungVerworfen      = 2,
    ZaehlungUebernommen    = 3,
    PositionErgaenzt       = 4,
    NachzaehlungAngefordert= 5,
    ZaehlbogenNeu          = 6,
    InventurGeschlossen    = 7,
    FertigGemeldet         = 8,
    GeraetVerbunden        = 9,
    GeraetWackelt          = 10,
    GeraetGetrennt         = 11,
    ZeileGesperrt          = 12,
    ZeileFrei              = 13,
    KorrekturAngefragt     = 14,   // Zähler bittet Lager um Korrektur (Rest 0)
    KorrekturEntschieden   = 15,   // Lagermitarbeiter hat entschieden
    ZugangEntzogen         = 16    // Admin hat einem Zähler den Remote-Zugang entzogen
}
