/*
 * Holds one import session per read file, plus the registry that creates, finds and audits these
 * sessions. Registriere parses the file through AiTabellenParser and builds metadata for each
 * sheet. It selects a sheet automatically when exactly one has rows, stores the session under its
 * Id and writes an audit line. WaehleBlatt and LegeSpalteFest then change that same session object
 * and re-run AiPositionsExtraktion.Extrahiere, so the rows and column mappings follow the current
 * sheet and mapping. One lock object guards both the session dictionary and the audit file
 * appends; changes to a session's own lists are not made under that lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BribeRio.Database.Analyse.Ki.Import;

/// <summary>
/// Eine Importsitzung zu einer gelesenen Datei: Rohtabelle, Spaltenzuordnung, Positionen und Pruefergebnisse.
/// </summary>
public sealed class AiDateiImportSitzung
{
    /// <summary>
    /// A fresh Guid per instance. It is the dictionary key in AiDateiImportSitzungen and the
    /// Datei_ID in every audit line, and FindenOderLetzte parses it back from text.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public int FirmaId { get; init; }
    public string Benutzer { get; init; } = "";
    public string DateiName { get; init; } = "";
    public string DateiTyp { get; init; } = "";
    /// <summary>
    /// Stamped in UTC when the object is constructed; Letzte orders sessions by this value.
    /// </summary>
    public DateTime ErstelltUtc { get; init; } = DateTime.UtcNow;

    public List<AiImportBlatt> Blaetter { get; } = new();
    /// <summary>
    /// Null until Registriere assigns the parsed table. While it is null, WaehleBlatt returns false
    /// and LegeSpalteFest skips re-extraction.
    /// </summary>
    public AiRohTabelle? Tabelle { get; set; }
    /// <summary>
    /// Null until a sheet is chosen, which includes files with several sheets that have rows. When
    /// set, it holds the name as stored in the table, not the caller's spelling, because
    /// WaehleBlatt matches case-insensitively and then copies blatt.Name.
    /// </summary>
    public string? GewaehltesBlatt { get; set; }
    public List<AiSpaltenZuordnung> Spalten { get; } = new();
    public List<AiImportZeile> Zeilen { get; } = new();
    public List<AiImportWarnung> Warnungen { get; } = new();
    public List<AiProduktMatchErgebnis> Zuordnungen { get; } = new();
    public List<AiPreisAbweichung> PreisAbweichungen { get; } = new();
    public List<AiLagerWarnung> LagerWarnungen { get; } = new();
    public AiImportStatus Status { get; set; }
}

/// <summary>
/// Sitzungsverwaltung und Audit der Datei-Importe. Das Audit enthaelt je Ereignis nur Metadaten
/// (Zeitpunkt, Benutzer, Firma, Ereignis, Datei-ID, Dateiname, Dateityp und Details).
/// </summary>
public sealed class AiDateiImportSitzungen
{
    /// <summary>
    /// Factory that sets a fixed JSON Lines audit file; the plain constructor without auditPfad
    /// writes no audit at all.
    /// </summary>
    public static AiDateiImportSitzungen Standard(Func<string> benutzer)
        => new(benutzer, auditPfad: Path.Combine("C:\\BribeRio_Data\\DATA", "AiDateiImportAudit.jsonl"));

    private readonly string? _auditPfad;
    private readonly Func<string> _benutzer;
    /// <summary>
    /// Keyed by session Id; this class adds entries only in Registriere and never removes them.
    /// </summary>
    private readonly Dictionary<Guid, AiDateiImportSitzung> _sitzungen = new();
    /// <summary>
    /// Used both for the dictionary and for Audit's file append, so registering, lookups and audit
    /// writes on one instance are serialized on this object.
    /// </summary>
    private readonly object _lock = new();

    public AiDateiImportSitzungen(Func<string>? benutzer = null, string? auditPfad = null)
    {
        // Kept as a function and called once per Registriere, so the session records the user
        // current at registration, with the OS account name as fallback.
        _benutzer = benutzer ?? (() => Environment.UserName);
        _auditPfad = auditPfad;
    }

    /// <summary>Zuletzt erstellte Sitzung.</summary>
    public AiDateiImportSitzung? Letzte
    {
        get { lock (_lock) return _sitzungen.Values.OrderByDescending(s => s.ErstelltUtc).FirstOrDefault(); }
    }

    public AiDateiImportSitzung? Finden(Guid id)
    {
        // Returns null for an unknown Id. Because FindenOderLetzte falls back to Letzte only when
        // the text is not a Guid, a well-formed but unknown Id yields null rather than the latest
        // session.
        lock (_lock) return _sitzungen.TryGetValue(id, out var s) ? s : null;
    }

    /// <summary>
    /// Sitzung zur angegebenen Datei-ID oder, wenn keine gueltige ID angegeben ist, die zuletzt erstellte Sitzung.
    /// </summary>
    public AiDateiImportSitzung? FindenOderLetzte(string? dateiId)
        => Guid.TryParse(dateiId, out var id) ? Finden(id) : Letzte;

    /// <summary>
    /// Datei lesen und Sitzung anlegen. Enthaelt genau ein Blatt Daten, wird es sofort gewaehlt.
    /// Auditiert "datei_registriert".
    /// </summary>
    public AiDateiImportSitzung Registriere(string pfad, int firmaId)
    {
        // Parsing runs before any lock is taken; an exception from the parser propagates and no
        // session is stored.
        var tabelle = AiTabellenParser.Parse(pfad);
        var sitzung = new AiDateiImportSitzung
        {
            FirmaId = firmaId,
            Benutzer = _benutzer(),
            DateiName = tabelle.DateiName,
            DateiTyp = tabelle.DateiTyp,
            Tabelle = tabelle,
        };
        foreach (var blatt in tabelle.Blaetter)
        {
            // Header preview is the first row that AiSpaltenErkennung.SiehtAusWieKopfzeile
            // accepts, else the first row, else an empty array for a sheet without rows.
            var kopf = blatt.Zeilen.FirstOrDefault(z => AiSpaltenErkennung.SiehtAusWieKopfzeile(z)) ?? blatt.Zeilen.FirstOrDefault() ?? Array.Empty<string>();
            sitzung.Blaetter.Add(new AiImportBlatt
            {
                Name = blatt.Name,
                ZeilenAnzahl = blatt.Zeilen.Count,
                SpaltenAnzahl = blatt.Zeilen.FirstOrDefault()?.Length ?? 0,
                KopfzeilenVorschau = kopf,
            });
        }
        if (tabelle.Abgeschnitten)
            sitzung.Warnungen.Add(new AiImportWarnung { Code = "abgeschnitten", Text = "Die Datei ist sehr groß - es wurden nur die ersten 5000 Zeilen je Blatt eingelesen." });

        // Example: three sheets of which only one has rows selects that sheet. Two sheets with
        // rows select none and leave GewaehltesBlatt null for the caller to choose. No sheet with
        // rows adds the datei_leer warning.
        var mitDaten = tabelle.Blaetter.Where(b => b.Zeilen.Count > 0).ToList();
        if (mitDaten.Count == 1) WaehleBlatt(sitzung, mitDaten[0].Name);
        else if (mitDaten.Count == 0) sitzung.Warnungen.Add(new AiImportWarnung { Code = "datei_leer", Text = "Die Datei enthält keine Daten." });

        // The session becomes findable only here, after any automatic WaehleBlatt. That call has
        // already written its blatt_gewaehlt line, so in the audit file it comes before
        // datei_registriert.
        lock (_lock) _sitzungen[sitzung.Id] = sitzung;
        Audit(sitzung, "datei_registriert", new
        {
            Blaetter = sitzung.Blaetter.Select(b => new { b.Name, b.ZeilenAnzahl }),
            GewaehltesBlatt = sitzung.GewaehltesBlatt,
        });
        return sitzung;
    }

    /// <summary>
    /// Blatt waehlen + Positionen extrahieren. Auditiert "blatt_gewaehlt" (Blatt, Anzahl Positionen,
    /// Spaltenname, gewaehltes Feld und Vertrauen je Spalte).
    /// </summary>
    public bool WaehleBlatt(AiDateiImportSitzung sitzung, string blattName)
    {
        // The name match ignores case; the method returns false without touching the session when
        // there is no table or no such sheet.
        var blatt = sitzung.Tabelle?.Blaetter.FirstOrDefault(b => string.Equals(b.Name, blattName, StringComparison.OrdinalIgnoreCase));
        if (blatt is null) return false;
        sitzung.GewaehltesBlatt = blatt.Name;
        // Product matches, price deviations and stock warnings refer to the previous rows, so they
        // are discarded before extraction.
        sitzung.Zuordnungen.Clear();
        sitzung.PreisAbweichungen.Clear();
        sitzung.LagerWarnungen.Clear();
        // Extrahiere receives the session itself; the audit below then reads its Zeilen and
        // Spalten, counting only rows of type Position.
        AiPositionsExtraktion.Extrahiere(sitzung, blatt);
        Audit(sitzung, "blatt_gewaehlt", new
        {
            Blatt = blatt.Name,
            Zeilen = sitzung.Zeilen.Count(z => z.Typ == AiImportZeilenTyp.Position),
            Spalten = sitzung.Spalten.Select(s => new { s.SpaltenName, Feld = s.Feld.ToString(), Sicherheit = s.Vertrauen.ToString() }),
        });
        return true;
    }

    /// <summary>
    /// Spaltenzuordnung korrigieren. Spalte nach Name (exakt zuerst, dann normalisierter Vergleich).
    /// Positionen werden mit der geaenderten Zuordnung neu aufgebaut.
    /// </summary>
    public bool LegeSpalteFest(AiDateiImportSitzung sitzung, string spaltenName, AiImportFeld feld)
    {
        // The first pass ignores case only, so "MENGE" finds a column named "Menge". The second
        // pass compares AiSpaltenErkennung.Normalisiere of both names.
        var spalte = sitzung.Spalten.FirstOrDefault(s => string.Equals(s.SpaltenName, spaltenName, StringComparison.OrdinalIgnoreCase))
            ?? sitzung.Spalten.FirstOrDefault(s => AiSpaltenErkennung.Normalisiere(s.SpaltenName) == AiSpaltenErkennung.Normalisiere(spaltenName));
        if (spalte is null) return false;
        spalte.Feld = feld;
        // High confidence, the user flag and an empty alternatives list together make
        // BenutzerEntscheidungNoetig false for this column.
        spalte.Vertrauen = AiVertrauen.Hoch;
        spalte.VomBenutzerFestgelegt = true;
        spalte.Alternativen = Array.Empty<AiImportFeld>();
        // Re-extraction runs only when a sheet is chosen; otherwise only the mapping object
        // changes, and the audit line is still written.
        var blatt = sitzung.Tabelle?.Blaetter.FirstOrDefault(b => string.Equals(b.Name, sitzung.GewaehltesBlatt, StringComparison.OrdinalIgnoreCase));
        if (blatt is not null)
        {
            sitzung.Zuordnungen.Clear();
            AiPositionsExtraktion.Extrahiere(sitzung, blatt);
        }
        Audit(sitzung, "spalte_festgelegt", new { Spalte = spalte.SpaltenName, Feld = feld.ToString() });
        return true;
    }

    /// <summary>Append-Audit (eine JSON-Zeile je Ereignis).</summary>
    public void Audit(AiDateiImportSitzung sitzung, string ereignis, object? detail = null)
    {
        // Without an audit path, auditing is switched off, as with the plain constructor.
        if (_auditPfad is null) return;
        try
        {
            // Serialized as a single JSON line. The timestamp uses local time in round-trip
            // format, unlike the session's UTC creation time.
            var zeile = JsonSerializer.Serialize(new
            {
                Erstellt_am = DateTime.Now.ToString("O"),
                sitzung.Benutzer,
                sitzung.FirmaId,
                Ereignis = ereignis,
                Datei_ID = sitzung.Id,
                Datei_Name = sitzung.DateiName,
                Datei_Typ = sitzung.DateiTyp,
                Detail = detail,
            });
            lock (_lock)
            {
                // Creating the directory and appending run under the same lock as the session
                // dictionary, so lines from concurrent calls on this instance do not interleave.
                Directory.CreateDirectory(Path.GetDirectoryName(_auditPfad)!);
                File.AppendAllLines(_auditPfad, new[] { zeile });
            }
        }
        catch { /* Audit ist bestmoeglich; ein Auditfehler blockiert den Import nicht */ }
    }
}
