using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BribeRio.Database.Analyse.Ki.Import;

/// <summary>Hinweis zum Import, optional bezogen auf eine Quellzeile.</summary>
public sealed class AiImportWarnung
{
    /// <summary>
    /// Null when the warning concerns the whole file, as for the truncation and empty-file
    /// warnings.
    /// </summary>
    public int? QuellZeilenNr { get; init; }
    public string Code { get; init; } = "";
    public string Text { get; init; } = "";
}

/// <summary>Zuordnung einer Spalte der Datei zu einem Importfeld.</summary>
public sealed class AiSpaltenZuordnung
{
    public int SpaltenIndex { get; init; }
    public string SpaltenName { get; init; } = "";
    public AiImportFeld Feld { get; set; }
    /// <summary>
    /// Starts at low confidence, so a detected column counts as needing review until confidence is
    /// raised.
    /// </summary>
    public AiVertrauen Vertrauen { get; set; } = AiVertrauen.Niedrig;
    public IReadOnlyList<AiImportFeld> Alternativen { get; set; } = Array.Empty<AiImportFeld>();
    public bool VomBenutzerFestgelegt { get; set; }

    /// <summary>
    /// A decision is asked for only when confidence is low and there is something to choose
    /// between; a column fixed by the user never asks again.
    /// </summary>
    public bool BenutzerEntscheidungNoetig
        => !VomBenutzerFestgelegt && Vertrauen == AiVertrauen.Niedrig && Alternativen.Count > 0;
}

/// <summary>Eine aus dem Blatt extrahierte Zeile mit den erkannten Feldwerten.</summary>
public sealed class AiImportZeile
{
    public int QuellZeilenNr { get; init; }
    public string? BlattName { get; init; }
    public AiImportZeilenTyp Typ { get; init; }
    public string? PositionsNr { get; init; }
    public string? ArtikelNr { get; init; }
    public string? Ean { get; init; }
    public string? LieferantenArtikelNr { get; init; }
    public string Bezeichnung { get; init; } = "";
    public decimal? Menge { get; init; }
    public string? Einheit { get; init; }
    public decimal? PreisNetto { get; init; }
    public decimal? PreisBrutto { get; init; }
    public decimal? Einkaufspreis { get; init; }
    public decimal? RabattProzent { get; init; }
    public decimal? UstProzent { get; init; }
    public decimal? Gesamtpreis { get; init; }
    public string? Waehrung { get; init; }
    /// <summary>
    /// Defaults to an empty JSON object so the raw data can always be parsed, even for rows built
    /// without source cells.
    /// </summary>
    public string RohdatenJson { get; init; } = "{}";
}

/// <summary>Ein Blatt einer gelesenen Datei mit nur den Metadaten (Zeilenzahl, Kopfzeilen-Vorschau).</summary>
public sealed class AiImportBlatt
{
    public string Name { get; init; } = "";
    public int ZeilenAnzahl { get; init; }
    public int SpaltenAnzahl { get; init; }
    /// <summary>Kopfzeile des Blatts (ersatzweise die erste Zeile) fuer die Vorschau.</summary>
    public IReadOnlyList<string> KopfzeilenVorschau { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Only the row count decides emptiness; a sheet of blank-looking rows still counts as
    /// non-empty.
    /// </summary>
    public bool IstLeer => ZeilenAnzahl == 0;
}

/// <summary>
/// Ergebnis von <see cref="AiTabellenParser"/>: alle Zellen als Text.
/// </summary>
public sealed class AiRohTabelle
{
    public string DateiName { get; init; } = "";
    public string DateiTyp { get; init; } = "";
    /// <summary>True, wenn die Datei mehr Daten enthielt als eingelesen wurde.</summary>
    public bool Abgeschnitten { get; set; }
    public List<AiRohBlatt> Blaetter { get; } = new();
}

public sealed class AiRohBlatt
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Every row holds cell texts; rows may differ in length, so no fixed column count is
    /// guaranteed.
    /// </summary>
    public List<string[]> Zeilen { get; } = new();
}
