/*
 * Reads and writes fixed-asset rows through the Supabase Postgrest client, always filtered by the
 * active firm's id taken from the shared DatabaseSupabase object. List reads go through
 * LadeAlleAsync, which pages 500 rows at a time in id order. Two of the list reads turn any
 * failure into an empty list, while the form read throws. Inserts rebuild the row with
 * ZeileFuerInsert and take the new id from the returned model. Updates are optimistic: the row is
 * read again and compared, then written with equality filters on the read values, and a failed
 * write is re-read and classified by Nachgelesen.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Aenderungen;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Die Anlagenübersicht liest und schreibt über den angemeldeten Client.
/// </summary>
public sealed partial class SupabaseAnlagenRepository : IAnlagenRepository
{
    /// <summary>
    /// Shared session and client; the active firm is read from it on every FirmaId access, so it
    /// can change between two reads.
    /// </summary>
    private readonly DatabaseSupabase _db;

    /// <summary>Zeilen je Abruf. Die Sortierung nach der Id hält die Seiten
    /// stabil.</summary>
    private const int Seite = 500;

    public SupabaseAnlagenRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Yields 0 when no firm model is set; only GetAlleFuerFormularAsync rejects that value, the
    /// other methods filter by 0.
    /// </summary>
    private int FirmaId => _db.FirmenModel?.Id ?? 0;

    /// <inheritdoc />
    public async Task<List<Anlagegut>> GetAlleAsync()
    {
        await _db.EnsureSessionValidAsync();
        // Captured once so the lambda passed to LadeAlleAsync filters every page by the same firm,
        // even if the active firm changes meanwhile.
        int firmaId = FirmaId;
        try
        {
            return await LadeAlleAsync(q => q.Filter("firma_id", Operator.Equals, firmaId));
        }
        catch (Exception)
        {
            // An empty result here means either no rows or a failed query, including a failure on
            // a later page after earlier pages were loaded.
            return new List<Anlagegut>();
        }
    }

    /// <inheritdoc />
    public async Task<List<Anlagegut>> GetAlleFuerFormularAsync()
    {
        await _db.EnsureSessionValidAsync();
        int firmaId = FirmaId;
        // Unlike GetAlleAsync, a missing firm is reported to the caller instead of yielding an
        // empty list.
        if (firmaId <= 0)
        {
            throw new InvalidOperationException("Bitte zuerst eine Firma auswählen.");
        }

        var anlagen = await LadeAlleAsync(q => q.Filter("firma_id", Operator.Equals, firmaId));
        // FirmaId is read again after paging; if it no longer matches the captured id, the list
        // belongs to the previously active firm and is rejected.
        if (firmaId != FirmaId)
        {
            throw new InvalidOperationException(
                "Die aktive Firma wurde während des Anlagenabrufs gewechselt.");
        }

        return anlagen;
    }

    /// <inheritdoc />
    public async Task<List<Anlagegut>> GetZuBelegAsync(int quellBelegId)
    {
        await _db.EnsureSessionValidAsync();
        int firmaId = FirmaId;
        try
        {
            // Both filters are equalities, so rows with a null quell_beleg_id never match.
            return await LadeAlleAsync(q => q
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("quell_beleg_id", Operator.Equals, quellBelegId));
        }
        catch (Exception)
        {
            return new List<Anlagegut>();
        }
    }

    /// <summary>
    /// Anlage anlegen. Die mitgelieferte Firma wird durch die aktive ersetzt.
    /// Der Verfasser der Zeile ist der angemeldete Benutzer.
    /// </summary>
    public async Task<int> AnlegenAsync(Anlagegut gut)
    {
        // Returns 0 without a session check; 0 is also the result of a failed insert, so callers
        // treat any id of 0 as "not created".
        if (gut is null)
        {
            return 0;
        }

        await _db.EnsureSessionValidAsync();

        // Overwrites the caller's object, so after the call gut.FirmaId holds the active firm even
        // if the insert fails.
        gut.FirmaId = FirmaId;
        // An empty Guid is stored as null rather than as an author id.
        Guid? verfasser = _db.CurrentBenutzerFirma?.User_Id;
        Anlagegut neu = ZeileFuerInsert(
            gut, verfasser == Guid.Empty ? null : verfasser);

        try
        {
            var table = _db.Client.From<Anlagegut>();
            var result = await table.Insert(neu);
            var zurueck = result?.Models;
            // The id comes from the first returned model; an empty or missing response gives 0.
            return zurueck is { Count: > 0 } ? zurueck[0].Id : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Schreibt die Änderung nur, wenn die Zeile noch so steht, wie sie
    /// gelesen wurde.
    /// </summary>
    public async Task<AnlagegutAenderungsStand> AendernAsync(
        Anlagegut gelesen, Anlagegut geaendert)
    {
        // Both objects must describe the same existing row (id above 0); otherwise nothing is read
        // or written.
        if (gelesen is null || geaendert is null
            || geaendert.Id <= 0 || gelesen.Id != geaendert.Id)
        {
            return AnlagegutAenderungsStand.NichtVerfuegbar;
        }

        var gut = geaendert;
        // Computed from the two objects alone, before any database access; it decides which
        // migration-350 columns are both set and guarded.
        var neue = SpaltenZuSchreiben350(gelesen, gut);
        await _db.EnsureSessionValidAsync();
        int firmaId = FirmaId;

        // Die Zeile, wie sie in der Datenbank steht.
        Anlagegut? steht;
        try
        {
            var antwort = await _db.Client
                .From<Anlagegut>()
                .Filter("id", Operator.Equals, gut.Id)
                .Filter("firma_id", Operator.Equals, firmaId)
                .Get();
            var zurueck = antwort?.Models;
            // Exactly one row must come back; zero rows (deleted or other firm) become null and
            // lead to InzwischenGeaendert.
            steht = zurueck is { Count: 1 } ? zurueck[0] : null;
        }
        catch (Exception)
        {
            return AnlagegutAenderungsStand.NichtVerfuegbar;
        }

        // This pre-check covers the text columns and the three migration-350 value columns; the
        // date and number columns are guarded later by the update filters.
        if (steht is null || !TexteGleich(steht, gelesen)
            || !Zahlen350Gleich(steht, gelesen))
        {
            return AnlagegutAenderungsStand.InzwischenGeaendert;
        }

        try
        {
            var abfrage = this._db.Client
                .From<Anlagegut>()
                .Filter("id", Operator.Equals, gut.Id)
                .Filter("firma_id", Operator.Equals, firmaId);
            // Base conditions cover all date and number columns with their read values, while
            // migration-350 conditions are added only for the columns being written, so a row that
            // changed in between matches no filter and nothing is updated.
            foreach (var (spalte, op, wert) in Bedingungen(gelesen)
                .Concat(Bedingungen350(gelesen, neue)))
            {
                abfrage = abfrage.Filter(spalte, op, wert);
            }

            // Datumswerte werden ohne Zeitanteil geschrieben.
            var antwort = await Setze350(abfrage, gut, neue)
                .Set(x => x.Bezeichnung, gut.Bezeichnung ?? string.Empty)
                .Set(x => x.Beschreibung, gut.Beschreibung)
                .Set(x => x.Anschaffungsdatum, gut.Anschaffungsdatum.Date)
                .Set(x => x.InbetriebnahmeDatum,
                    gut.InbetriebnahmeDatum.HasValue
                        ? gut.InbetriebnahmeDatum.Value.Date
                        : null)
                .Set(x => x.AnschaffungskostenNetto, gut.AnschaffungskostenNetto)
                .Set(x => x.NichtAbziehbareUst, gut.NichtAbziehbareUst)
                .Set(x => x.Bemessungsgrundlage, gut.Bemessungsgrundlage)
                .Set(x => x.Kategorie, gut.Kategorie)
                .Set(x => x.NutzungsdauerMonate, gut.NutzungsdauerMonate)
                .Set(x => x.Methode, gut.Methode)
                .Set(x => x.AfaBeginn, gut.AfaBeginn.Date)
                .Set(x => x.BetrieblicherAnteil, gut.BetrieblicherAnteil)
                .Set(x => x.AbgangDatum,
                    gut.AbgangDatum.HasValue
                        ? gut.AbgangDatum.Value.Date
                        : null)
                .Set(x => x.AbgangErloes, gut.AbgangErloes)
                .Set(x => x.QuellBelegId, gut.QuellBelegId)
                .Set(x => x.RegelVersion, gut.RegelVersion)
                .Set(x => x.AnlageSteuerdatenJson, gut.AnlageSteuerdatenJson)
                .Update();
            // A non-empty response means the filtered update hit the row; an empty one means some
            // condition no longer held, counted as a concurrent change.
            var zurueck = antwort?.Models;
            return zurueck is { Count: > 0 }
                ? AnlagegutAenderungsStand.Geschrieben
                : AnlagegutAenderungsStand.InzwischenGeaendert;
        }
        catch (Exception)
        {
            // Any exception, including the one Setze350 throws for an unknown column, ends here;
            // whether the write arrived is then decided by reading the row again.
            return await NachAbbruchAsync(gelesen, gut, firmaId);
        }
    }

    /// <summary>
    /// Nach einem Abbruch steht offen, ob die Schreibung eingetroffen ist. Die
    /// Zeile wird noch einmal gelesen.
    /// </summary>
    private async Task<AnlagegutAenderungsStand> NachAbbruchAsync(
        Anlagegut gelesen, Anlagegut geaendert, int firmaId)
    {
        // If the re-read fails too, the outcome cannot be determined and Unklar is returned.
        try
        {
            var antwort = await _db.Client
                .From<Anlagegut>()
                .Filter("id", Operator.Equals, geaendert.Id)
                .Filter("firma_id", Operator.Equals, firmaId)
                .Get();
            var zurueck = antwort?.Models;
            Anlagegut? steht = zurueck is { Count: 1 } ? zurueck[0] : null;
            return Nachgelesen(steht, gelesen, geaendert);
        }
        catch (Exception)
        {
            return AnlagegutAenderungsStand.Unklar;
        }
    }

    /// <summary>
    /// Gleichheitsbedingungen je Spalte mit den gelesenen Werten, invariant
    /// formatiert; fehlende Werte werden auf NULL geprüft.
    /// </summary>
    internal static IReadOnlyList<(string Spalte, Operator Operator, string Wert)> Bedingungen(
        Anlagegut gelesen)
    {
        // Invariant format with up to twelve decimals and no trailing zeros, e.g. 1234.50m gives
        // "1234.5" and 100.000m gives "100", so the filter uses a plain numeric literal regardless
        // of culture.
        static string Zahl(decimal wert) =>
            wert.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
        // Only the calendar day is used, matching the time-free dates that AendernAsync and
        // ZeileFuerInsert write.
        static string Tag(DateTime wert) =>
            wert.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        // Nullable columns use GleichOderNullBedingung, because an equality filter never matches a
        // NULL column.
        return new (string, Operator, string)[]
        {
            GleichBedingung("anschaffungsdatum", Tag(gelesen.Anschaffungsdatum)),
            GleichOderNullBedingung("inbetriebnahme_datum",
                gelesen.InbetriebnahmeDatum is { } ibn ? Tag(ibn) : null),
            GleichBedingung("anschaffungskosten_netto", Zahl(gelesen.AnschaffungskostenNetto)),
            GleichBedingung("nicht_abziehbare_ust", Zahl(gelesen.NichtAbziehbareUst)),
            GleichBedingung("bemessungsgrundlage", Zahl(gelesen.Bemessungsgrundlage)),
            GleichBedingung("nutzungsdauer_monate",
                gelesen.NutzungsdauerMonate.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)),
            GleichBedingung("methode",
                ((int)gelesen.Methode).ToString(
                    System.Globalization.CultureInfo.InvariantCulture)),
            GleichBedingung("afa_beginn", Tag(gelesen.AfaBeginn)),
            GleichBedingung("betrieblicher_anteil", Zahl(gelesen.BetrieblicherAnteil)),
            GleichOderNullBedingung("abgang_datum",
                gelesen.AbgangDatum is { } abgang ? Tag(abgang) : null),
            GleichOderNullBedingung("abgang_erloes",
                gelesen.AbgangErloes is { } erloes ? Zahl(erloes) : null),
            GleichOderNullBedingung("quell_beleg_id",
                gelesen.QuellBelegId is { } beleg
                    ? beleg.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : null),
        };
    }

    internal static (string Spalte, Operator Operator, string Wert) GleichBedingung(
        string spalte, string wert) => (spalte, Operator.Equals, wert);

    /// <summary>
    /// A null value becomes the Postgrest "is null" filter, which compares against the literal
    /// "null" rather than by equality.
    /// </summary>
    internal static (string Spalte, Operator Operator, string Wert) GleichOderNullBedingung(
        string spalte, string? wert) => wert is null
        ? (spalte, Operator.Is, "null")
        : GleichBedingung(spalte, wert);

    /// <summary>
    /// Die Spalten der Migration 350, die die Änderung tatsächlich verändert.
    /// </summary>
    internal static IReadOnlyList<string> SpaltenZuSchreiben350(Anlagegut gelesen, Anlagegut geaendert) =>
        AnlagegutAenderung.GeaenderteSpalten(gelesen, geaendert)
            .Where(AnlagegutAenderung.SpaltenMigration350.Contains).ToList();

    /// <summary>
    /// Bedingungen für die Spalten der Migration 350, die geschrieben werden.
    /// </summary>
    internal static IReadOnlyList<(string Spalte, Operator Operator, string Wert)> Bedingungen350(
        Anlagegut gelesen, IEnumerable<string> spalten)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var liste = new List<(string, Operator, string)>();
        // Ordinal set, so column names must match exactly; names other than the three checked
        // below add no condition.
        var menge = spalten.ToHashSet(StringComparer.Ordinal);
        if (menge.Contains("afa_satz"))
        {
            // The rate uses the same twelve-decimal invariant format as Zahl in Bedingungen.
            liste.Add(Bedingung350("afa_satz",
                gelesen.AfaSatz is { } satz
                    ? satz.ToString("0.############", inv) : null));
        }

        if (menge.Contains("wechsel_linear_ab"))
        {
            liste.Add(Bedingung350("wechsel_linear_ab",
                gelesen.WechselLinearAb is { } wechsel
                    ? wechsel.ToString(inv) : null));
        }

        if (menge.Contains("abgang_art"))
        {
            // The enum is compared by its integer value, matching how Setze350 writes it.
            liste.Add(Bedingung350("abgang_art",
                gelesen.AbgangArt is { } art ? ((int)art).ToString(inv) : null));
        }

        return liste;
    }

    /// <summary>
    /// Same result as GleichOderNullBedingung, kept separately for the migration-350 conditions.
    /// </summary>
    private static (string Spalte, Operator Operator, string Wert) Bedingung350(
        string spalte, string? wert) => wert is null
        ? (spalte, Operator.Is, "null")
        : (spalte, Operator.Equals, wert);

    /// <summary>
    /// Prüft die Zahlenfelder der Migration 350 auf Gleichheit.
    /// </summary>
    internal static bool Zahlen350Gleich(Anlagegut steht, Anlagegut gelesen) =>
        steht.AfaSatz == gelesen.AfaSatz
        && steht.WechselLinearAb == gelesen.WechselLinearAb
        && steht.AbgangArt == gelesen.AbgangArt;

    /// <summary>
    /// Setzt die zu schreibenden Spalten der Migration 350.
    /// </summary>
    private static Supabase.Postgrest.Interfaces.IPostgrestTable<Anlagegut> Setze350(
        Supabase.Postgrest.Interfaces.IPostgrestTable<Anlagegut> abfrage,
        Anlagegut gut, IReadOnlyList<string> spalten)
    {
        // Each listed column gets one Set call; any name without a case throws, so a new
        // migration-350 column needs a case here before it can be written.
        foreach (var spalte in spalten)
        {
            // Inventarnummer and Standort pass through Anlagegut.Ordnungsangabe as in
            // ZeileFuerInsert, and abgang_art is stored as its integer value or null.
            abfrage = spalte switch
            {
                "inventarnummer" => abfrage.Set(
                    x => x.Inventarnummer, Anlagegut.Ordnungsangabe(gut.Inventarnummer)),
                "standort" => abfrage.Set(
                    x => x.Standort, Anlagegut.Ordnungsangabe(gut.Standort)),
                "afa_satz" => abfrage.Set(x => x.AfaSatz, gut.AfaSatz),
                "wechsel_linear_ab" => abfrage.Set(
                    x => x.WechselLinearAb, gut.WechselLinearAb),
                "abgang_art" => abfrage.Set(
                    x => x.AbgangArt, gut.AbgangArt.HasValue
                        ? (int)gut.AbgangArt.Value : null),
                _ => throw new InvalidOperationException(
                    "Spalte " + spalte + " der Migration 350 ohne Schreibweg."),
            };
        }

        return abfrage;
    }

    /// <summary>
    /// Gleichheit der Textspalten: für NULL und Leertext gilt derselbe Wert.
    /// </summary>
    internal static bool TexteGleich(Anlagegut steht, Anlagegut gelesen) =>
        TextGleich(steht.Bezeichnung, gelesen.Bezeichnung)
        && TextGleich(steht.Beschreibung, gelesen.Beschreibung)
        && TextGleich(steht.Kategorie, gelesen.Kategorie)
        && TextGleich(steht.RegelVersion, gelesen.RegelVersion)
        && TextGleich(steht.AnlageSteuerdatenJson, gelesen.AnlageSteuerdatenJson)
        && TextGleich(steht.Inventarnummer, gelesen.Inventarnummer)
        && TextGleich(steht.Standort, gelesen.Standort);

    /// <summary>
    /// Null and empty text count as equal, so a null read value matches an empty stored value;
    /// otherwise comparison is ordinal and case-sensitive.
    /// </summary>
    internal static bool TextGleich(string? a, string? b) =>
        string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Die Zeile, die der Anlegen-Vorgang schreibt: Datumswerte ohne
    /// Zeitanteil, Ordnungsangaben über <see cref="Anlagegut.Ordnungsangabe"/>,
    /// dazu der Verfasser.
    /// </summary>
    internal static Anlagegut ZeileFuerInsert(Anlagegut g, Guid? verfasser) =>
        new()
        {
            FirmaId = g.FirmaId,
            Bezeichnung = g.Bezeichnung ?? string.Empty,
            Beschreibung = g.Beschreibung,
            Anschaffungsdatum = g.Anschaffungsdatum.Date,
            InbetriebnahmeDatum = g.InbetriebnahmeDatum?.Date,
            AnschaffungskostenNetto = g.AnschaffungskostenNetto,
            NichtAbziehbareUst = g.NichtAbziehbareUst,
            Bemessungsgrundlage = g.Bemessungsgrundlage,
            Kategorie = g.Kategorie,
            NutzungsdauerMonate = g.NutzungsdauerMonate,
            Methode = g.Methode,
            AfaBeginn = g.AfaBeginn.Date,
            BetrieblicherAnteil = g.BetrieblicherAnteil,
            AbgangDatum = g.AbgangDatum?.Date,
            AbgangErloes = g.AbgangErloes,
            QuellBelegId = g.QuellBelegId,
            RegelVersion = g.RegelVersion,
            AnlageSteuerdatenJson = g.AnlageSteuerdatenJson,
            Inventarnummer = Anlagegut.Ordnungsangabe(g.Inventarnummer),
            Standort = Anlagegut.Ordnungsangabe(g.Standort),
            AfaSatz = g.AfaSatz,
            WechselLinearAb = g.WechselLinearAb,
            AbgangArt = g.AbgangArt,
            ErstelltVon = verfasser,
        };

    /// <summary>
    /// Classifies a row read after a failed update: missing row, row already equal to the intended
    /// values, row changed by someone else, or row still equal to the read state, meaning the write
    /// did not land.
    /// </summary>
    internal static AnlagegutAenderungsStand Nachgelesen(
        Anlagegut? steht, Anlagegut gelesen, Anlagegut geaendert)
    {
        if (steht is null)
        {
            // Die Datenbank kennt die Zeile nicht mehr.
            return AnlagegutAenderungsStand.InzwischenGeaendert;
        }

        // Checked first, so if the intended values are already stored the write counts as done,
        // even when they equal the read values.
        if (AnlagegutAenderung.Unterschiede(steht, geaendert).Count == 0)
        {
            return AnlagegutAenderungsStand.Geschrieben;
        }

        if (AnlagegutAenderung.Unterschiede(steht, gelesen).Count != 0)
        {
            return AnlagegutAenderungsStand.InzwischenGeaendert;
        }

        // The row is unchanged from the read state, so the update did not take effect and the
        // caller may try again.
        return AnlagegutAenderungsStand.NichtVerfuegbar;
    }

    /// <summary>
    /// Lädt alle Zeilen der Abfrage seitenweise, sortiert nach der Id.
    /// </summary>
    private async Task<List<Anlagegut>> LadeAlleAsync(
        Func<Supabase.Postgrest.Interfaces.IPostgrestTable<Anlagegut>,
            Supabase.Postgrest.Interfaces.IPostgrestTable<Anlagegut>> aufbau)
    {
        // Collects all pages; the query built by aufbau is reapplied for every page.
        var alle = new List<Anlagegut>();
        // Offset of the next page; Range is inclusive at both ends, so the first request asks for
        // rows 0 to 499.
        int ab = 0;
        while (true)
        {
            var antwort = await aufbau(_db.Client.From<Anlagegut>())
                .Order("id", Ordering.Ascending, NullPosition.First)
                .Range(ab, ab + Seite - 1)
                .Get();
            // The loop stops only on an empty page, e.g. 1200 rows load as 500, 500 and 200,
            // followed by one more request at offset 1200 that returns nothing.
            int anzahl = antwort.Models.Count;
            if (anzahl == 0)
            {
                break;
            }

            alle.AddRange(antwort.Models);
            // Advancing by the received count rather than by Seite keeps offsets correct if the
            // server returns fewer rows than requested.
            ab += anzahl;
        }

        return alle;
    }
}
