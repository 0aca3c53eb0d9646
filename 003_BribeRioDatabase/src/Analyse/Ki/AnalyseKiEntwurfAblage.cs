/*
 * Stores AI drafts for one company and one user as a single JSON document on disk, guarded by a
 * separate lock file. Every read or change goes through Bearbeite: it takes the lock, loads and
 * validates the whole document, runs the caller's change on the entry list, and writes back only
 * when the change asks for it. Writes go to a temporary file that then replaces the current file,
 * and the previous version is kept as .bak. The static helpers check that a draft's type matches
 * its content, hash that content, and make independent copies through a JSON round trip.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BribeRio.SharedModels.Verteilung;

namespace BribeRio.Database.Analyse.Ki;

public sealed class AnalyseKiEntwurfAblage
{
    /// <summary>
    /// Used for every read, write, fingerprint and copy, so changing these options, including
    /// indentation, changes the bytes that Fingerabdruck hashes and therefore every fingerprint it
    /// returns.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _datei;
    private readonly int _firmaId;
    private readonly Guid _benutzerId;

    public static string StandardWurzel => Path.Combine(AppDatenOrte.LocalAppData, "BribeRio", "AiEntwuerfe");

    public AnalyseKiEntwurfAblage(string wurzel, int firmaId, Guid benutzerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(wurzel);
        if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));
        if (benutzerId == Guid.Empty) throw new ArgumentException("Ein angemeldeter Benutzer ist erforderlich.", nameof(benutzerId));
        _firmaId = firmaId;
        _benutzerId = benutzerId;
        // The root is resolved once against the current directory. For example, firmaId 7 gives
        // root/firma-7/<32 hex digits of the user id>/entwuerfe.json, so each company and user
        // pair gets its own file and lock.
        _datei = Path.Combine(Path.GetFullPath(wurzel), $"firma-{firmaId}", benutzerId.ToString("N"), "entwuerfe.json");
    }

    /// <summary>
    /// Read-only use of Bearbeite that never saves; each draft is returned as a JSON copy, so
    /// callers cannot alter the stored entries.
    /// </summary>
    internal IReadOnlyList<AnalyseKiEntwurf> Alle() =>
        Bearbeite(eintraege => ((IReadOnlyList<AnalyseKiEntwurf>)eintraege.Select(e => Kopie(e.Entwurf)).ToArray(), false));

    /// <summary>
    /// Liest den aktuellen Zustand direkt unter einer Dateisperre ein, wendet eine einzelne
    /// prüfbare Änderung an und speichert das vollständige Dokument erst danach.
    /// </summary>
    internal T Bearbeite<T>(
        Func<List<Eintrag>, (T Ergebnis, bool Speichern)> aenderung)
    {
        var verzeichnis = Path.GetDirectoryName(_datei)!;
        // The directory must exist before locking, because the lock file lives next to the data
        // file.
        Directory.CreateDirectory(verzeichnis);
        // The lock is held until the method returns, covering read, change and write. A nested
        // Bearbeite call on the same file from inside the change cannot open the lock, and throws
        // after the retries in Sperre run out.
        using var sperre = Sperre();
        var dokument = Lies();
        // The change edits dokument.Entwuerfe in place, and Schreibe saves exactly that mutated
        // document.
        var ergebnis = aenderung(dokument.Entwuerfe);
        if (ergebnis.Speichern) Schreibe(dokument);
        return ergebnis.Ergebnis;
    }

    private FileStream Sperre()
    {
        var pfad = _datei + ".lock";
        // Up to 100 attempts spaced 20 ms apart, so about 2 seconds of waiting. When attempt 99
        // fails, the filter is false and the IOException reaches the caller.
        for (var versuch = 0; ; versuch++)
        {
            try
            {
                // FileShare.None makes the open exclusive, so any other holder makes this throw
                // IOException. The lock file itself is never deleted.
                return new FileStream(pfad, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (versuch < 99)
            {
                Thread.Sleep(20);
            }
        }
    }

    private Dokument Lies()
    {
        if (!File.Exists(_datei))
        {
            // If the current file is missing but a .bak exists, this throws instead of starting an
            // empty document.
            if (File.Exists(_datei + ".bak"))
                throw new InvalidDataException("Die aktuelle Entwurfsablage fehlt. Die Vorversion darf keine bereits ausgeführten Entwürfe wieder freigeben.");
            return new Dokument { Fassung = 1, FirmaId = _firmaId, BenutzerId = _benutzerId, Entwuerfe = [] };
        }
        try
        {
            var bytes = File.ReadAllBytes(_datei);
            // This first pass on the raw JSON requires the list and each entry's mandatory draft
            // fields to be present and non-null. Typed deserialization would silently fill missing
            // values with defaults.
            using (var roh = JsonDocument.Parse(bytes))
            {
                if (roh.RootElement.ValueKind != JsonValueKind.Object || !roh.RootElement.TryGetProperty("Entwuerfe", out var eintraege) || eintraege.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException("Die Entwurfsablage enthält keine gültige Entwurfsliste.");
                foreach (var eintrag in eintraege.EnumerateArray())
                    if (eintrag.ValueKind != JsonValueKind.Object || !eintrag.TryGetProperty("Entwurf", out var entwurf) || entwurf.ValueKind != JsonValueKind.Object
                        || new[] { "Id", "Typ", "Status", "Version", "ErstelltAm", "GeaendertAm" }.Any(name => !entwurf.TryGetProperty(name, out var pflichtfeld) || pflichtfeld.ValueKind == JsonValueKind.Null))
                        throw new InvalidDataException("Die Entwurfsablage enthält unvollständige Zustandsdaten.");
            }
            var typisiert = JsonSerializer.Deserialize<Dokument>(bytes, Json);
            // Only format version 1 is accepted, and the stored owner must match this instance's
            // company and user.
            if (typisiert == null || typisiert.Fassung != 1 || typisiert.FirmaId != _firmaId || typisiert.BenutzerId != _benutzerId || typisiert.Entwuerfe == null)
                throw new InvalidDataException("Die Entwurfsablage ist ungültig oder gehört zu einer anderen Firma beziehungsweise einem anderen Benutzer.");
            var kennungen = new HashSet<Guid>();
            foreach (var eintrag in typisiert.Entwuerfe)
            {
                // A fingerprint must be exactly 64 hex digits, the length of a SHA-256 hex string;
                // Uri.IsHexDigit accepts both upper and lower case.
                if (eintrag == null || eintrag.Entwurf == null || eintrag.AnlageFingerabdruck == null || eintrag.AnlageFingerabdruck.Length != 64 || !eintrag.AnlageFingerabdruck.All(Uri.IsHexDigit))
                    throw new InvalidDataException("Ein Eintrag der Entwurfsablage ist unvollständig.");
                PruefeEntwurf(eintrag.Entwurf);
                // Guid.Parse cannot fail here, because PruefeEntwurf already checked the id.
                // HashSet.Add returning false marks a duplicate id.
                if (!kennungen.Add(Guid.Parse(eintrag.Entwurf.Id)) || eintrag.Entwurf.Version < 1 || !Enum.IsDefined(eintrag.Entwurf.Status) || eintrag.Entwurf.GeaendertAm == default)
                    throw new InvalidDataException("Die Entwurfsablage enthält doppelte Kennungen oder ungültige Zustände.");
            }
            return typisiert;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            throw new InvalidDataException("Die Entwurfsablage ist beschädigt und wurde nicht verändert.", ex);
        }
    }

    private void Schreibe(Dokument dokument)
    {
        // A unique temp name in the same directory keeps Replace and Move on the same volume and
        // avoids collisions between writes.
        var tmp = _datei + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(dokument, Json);
            // CreateNew, WriteThrough and the forced flush put the full content on disk before the
            // swap.
            using (var datei = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                datei.Write(bytes);
                datei.Flush(flushToDisk: true);
            }

            if (File.Exists(_datei))
            {
                // Moves the previous file to .bak, overwriting any older backup, and puts the new
                // content in its place.
                File.Replace(tmp, _datei, _datei + ".bak", ignoreMetadataErrors: true);
            }
            else
            {
                // On the first save there is no file to replace, so no .bak is created.
                File.Move(tmp, _datei);
            }
        }
        finally
        {
            // Removes a temp file left by a failed write. IO errors here are swallowed so they
            // don't hide the original exception.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Compares parsed GUIDs, so case and format differences don't matter. Two identical strings
    /// that are not GUIDs compare as false.
    /// </summary>
    internal static bool GleicheId(string a, string b) =>
        Guid.TryParse(a, out var ausParameter) && Guid.TryParse(b, out var ausGespeichertemEntwurf) && ausParameter == ausGespeichertemEntwurf;

    internal static void PruefeEntwurf(AnalyseKiEntwurf entwurf)
    {
        ArgumentNullException.ThrowIfNull(entwurf);
        if (!Guid.TryParse(entwurf.Id, out var id) || id == Guid.Empty)
            throw new ArgumentException("Die Entwurfs-ID muss eine nicht leere GUID sein.", nameof(entwurf));
        if (entwurf.Zeilen == null)
            throw new ArgumentException("Die Vorschauzeilen fehlen.", nameof(entwurf));
        var inhalte = new object?[] { entwurf.Email, entwurf.Termin, entwurf.Bestellung, entwurf.Umbuchung, entwurf.Beleg };
        var passenderInhalt = entwurf.Typ switch
        {
            AnalyseKiEntwurfTyp.Email => entwurf.Email != null,
            AnalyseKiEntwurfTyp.Termin => entwurf.Termin is { IstAufgabe: false },
            AnalyseKiEntwurfTyp.Aufgabe => entwurf.Termin is { IstAufgabe: true },
            AnalyseKiEntwurfTyp.Bestellung => entwurf.Bestellung?.Positionen != null,
            AnalyseKiEntwurfTyp.Umbuchung => entwurf.Umbuchung != null,
            AnalyseKiEntwurfTyp.Beleg => entwurf.Beleg?.Positionen != null,
            _ => false,
        };
        // Exactly one payload may be set, and it must belong to the type. A Termin draft whose
        // Termin has IstAufgabe true fails, and so does an Email draft that also carries a Beleg.
        if (!passenderInhalt || inhalte.Count(p => p != null) != 1)
            throw new ArgumentException("Zum Entwurfstyp muss genau ein passender Inhalt vorhanden sein.", nameof(entwurf));
    }

    /// <summary>
    /// Hashes only the type and the payloads, so changes to title, status, version or timestamps
    /// keep the same value. ToHexString produces upper-case hex.
    /// </summary>
    internal static string Fingerabdruck(AnalyseKiEntwurf e) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
        new { e.Typ, e.Email, e.Termin, e.Bestellung, e.Umbuchung, e.Beleg }, Json)));

    /// <summary>
    /// Serializes and deserializes to get an object graph independent of e; the optional arguments
    /// replace the id and the creation time.
    /// </summary>
    internal static AnalyseKiEntwurf Kopie(
        AnalyseKiEntwurf e,
        string? id = null,
        DateTime? erstelltAm = null) => JsonSerializer.Deserialize<AnalyseKiEntwurf>(
        JsonSerializer.SerializeToUtf8Bytes(new AnalyseKiEntwurf
        {
            Id = id ?? e.Id,
            Typ = e.Typ,
            Titel = e.Titel,
            Zusammenfassung = e.Zusammenfassung,
            Zeilen = e.Zeilen,
            Status = e.Status,
            ErstelltAm = erstelltAm ?? e.ErstelltAm,
            Version = e.Version,
            GeaendertAm = e.GeaendertAm,
            Ergebnis = e.Ergebnis,
            Email = e.Email,
            Termin = e.Termin,
            Bestellung = e.Bestellung,
            Umbuchung = e.Umbuchung,
            Beleg = e.Beleg,
        }, Json), Json)!;

    /// <summary>
    /// Pairs a draft with the 64-character fingerprint that Lies requires.
    /// </summary>
    internal sealed class Eintrag
    {
        public AnalyseKiEntwurf Entwurf { get; set; } = null!;
        public string AnlageFingerabdruck { get; set; } = "";
    }

    /// <summary>
    /// Root of the JSON file: the format version plus the company and user the file belongs to.
    /// </summary>
    private sealed class Dokument
    {
        public int Fassung { get; set; }
        public int FirmaId { get; set; }
        public Guid BenutzerId { get; set; }
        public List<Eintrag> Entwuerfe { get; set; } = null!;
    }
}
