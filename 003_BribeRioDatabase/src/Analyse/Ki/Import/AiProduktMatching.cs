/*
 * Links each position row of an AI import to an existing product by searching with the row's
 * identifiers and checking the hits against the source field. MatcheAsync loads summed stock once,
 * then hands rows one by one to MatcheZeileAsync. That method tries article number, EAN/barcode,
 * manufacturer number, exact normalized name and token overlap in turn, and stops at the first
 * step with a result. The exact steps give one product with confidence 1; the similarity step
 * gives up to five ranked candidates for the user.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki.Import;

/// <summary>
/// startet die Produktsuche erst beim Übernehmen – dieselbe Suche wie der Erfassungsmanager
/// Die Suche läuft über die vorhandene product_search-RPC (search_vector-GIN, pg_trgm) – kein neuer Suchpfad.
/// Reihenfolge exakt → ähnlich(Bezeichnung) → keiner. Der Treffer der RPC enthält Preis/USt/Bestand bereits.
/// </summary>
public sealed class AiProduktMatching
{
    private readonly IAnalyseKiDaten _daten;

    public AiProduktMatching(IAnalyseKiDaten daten) => _daten = daten ?? throw new ArgumentNullException(nameof(daten));

    /// <summary>
    /// Ergebnis immer pro QuellZeilenNr – nie positionsweise, nie nur nach Rang 1,
    /// wenn vorher Artikelnummer oder EAN vorhanden war.
    /// </summary>
    public async Task<List<AiProduktMatchErgebnis>> MatcheAsync(IEnumerable<AiImportZeile> zeilen, CancellationToken ct)
    {
        // Bestand je Produkt summieren – ein Produkt kann an mehreren Orten liegen
        Dictionary<int, int> lager = new();
        try
        {
            // If this throws, lager stays the empty dictionary created above. Rows with ProduktId
            // 0 or less are dropped, and entries (7, 3) and (7, 2) from two locations become 7 →
            // 5.
            if (_daten.Rechte.Lager)
                lager = (await _daten.LagerbestaendeAsync(ct))
                    .Where(l => l.ProduktId > 0)
                    .GroupBy(l => l.ProduktId)
                    .ToDictionary(g => g.Key, g => g.Sum(l => l.Verfuegbar));
        }
        catch { /* Bestand ist nur Anzeige; der Import soll daran nicht scheitern */ }

        var ergebnisse = new List<AiProduktMatchErgebnis>();
        // Only position rows are matched, so the result list can be shorter than the input and is
        // identified by QuellZeilenNr, not by index.
        foreach (var zeile in zeilen.Where(z => z.Typ == AiImportZeilenTyp.Position))
        {
            ct.ThrowIfCancellationRequested();
            ergebnisse.Add(await MatcheZeileAsync(zeile, lager, ct));
        }
        return ergebnisse;
    }

    private async Task<AiProduktMatchErgebnis> MatcheZeileAsync(
        AiImportZeile zeile, IReadOnlyDictionary<int, int> lager, CancellationToken ct)
    {
        // 1. exakte Artikelnummer
        if (!string.IsNullOrWhiteSpace(zeile.ArtikelNr))
        {
            // A step returns only when exactly one hit equals the source field; zero or several
            // hits fall through to the next step.
            var treffer = await ExaktAsync(zeile.ArtikelNr, p => Gleich(p.ArtikelNr, zeile.ArtikelNr), ct);
            if (treffer != null) return Exakt(zeile, treffer, AiProduktMatchTyp.ArtikelNr);
        }

        // 2. exakte EAN/Barcode
        if (!string.IsNullOrWhiteSpace(zeile.Ean))
        {
            var treffer = await ExaktAsync(zeile.Ean, p => Gleich(p.EAN, zeile.Ean) || Gleich(p.Barcode, zeile.Ean), ct);
            if (treffer != null) return Exakt(zeile, treffer, AiProduktMatchTyp.Ean);
        }

        // 3. Hersteller-/Lieferantenartikelnummer – als HerstellerNummer geführt
        if (!string.IsNullOrWhiteSpace(zeile.LieferantenArtikelNr))
        {
            var treffer = await ExaktAsync(zeile.LieferantenArtikelNr, p => Gleich(p.HerstellerNummer, zeile.LieferantenArtikelNr), ct);
            if (treffer != null) return Exakt(zeile, treffer, AiProduktMatchTyp.LieferantenArtikelNr);
        }

        if (!string.IsNullOrWhiteSpace(zeile.Bezeichnung))
        {
            // 4. exakter Bezeichnungstreffer
            var exakt = (await SucheAsync(zeile.Bezeichnung, ct))
                .FirstOrDefault(p => NormalisiereBezeichnung(p.Bezeichnung) == NormalisiereBezeichnung(zeile.Bezeichnung));
            // Unlike the identifier steps, this takes the first equal-named hit in search order,
            // even if several qualify.
            if (exakt != null) return Exakt(zeile, exakt, AiProduktMatchTyp.BezeichnungExakt);

            // 5. ähnlicher Vorschlag – Benutzer muss bestätigen
            var aehnlich = await AehnlicheAsync(zeile.Bezeichnung, ct);
            if (aehnlich.Count > 0)
            {
                // Confidence is the top score because candidates arrive sorted descending. A null
                // ProduktID looks up stock under -1, which is never a key, so LagerVerfuegbar
                // stays null.
                return new AiProduktMatchErgebnis
                {
                    QuellZeilenNr = zeile.QuellZeilenNr,
                    Typ = AiProduktMatchTyp.Aehnlich,
                    Confidence = aehnlich[0].Score,
                    Kandidaten = aehnlich.Select(a => new AiProduktKandidat
                    {
                        ProduktId = a.Produkt.ProduktID ?? 0,
                        ArtikelNr = a.Produkt.ArtikelNr ?? "",
                        Bezeichnung = a.Produkt.Bezeichnung ?? "",
                        PreisNetto = a.Produkt.VerkaufspreisNetto,
                        PreisBrutto = a.Produkt.VerkaufspreisBrutto,
                        UstProzent = a.Produkt.UmsatzsteuerProzent,
                        LagerVerfuegbar = lager.TryGetValue(a.Produkt.ProduktID ?? -1, out var b) ? b : null,
                        Score = a.Score,
                    }).ToList(),
                    BenutzerEntscheidungNoetig = true,
                };
            }
        }

        // 6. keine gute Entsprechung
        return new AiProduktMatchErgebnis
        {
            QuellZeilenNr = zeile.QuellZeilenNr,
            Typ = AiProduktMatchTyp.Keine,
            Confidence = 0,
            BenutzerEntscheidungNoetig = false,
        };
    }

    /// <summary>
    /// Exact results carry confidence 1.0 and no stock figure; stock is attached only to similarity
    /// candidates.
    /// </summary>
    private static AiProduktMatchErgebnis Exakt(AiImportZeile zeile, Produkt p, AiProduktMatchTyp typ) => new()
    {
        QuellZeilenNr = zeile.QuellZeilenNr,
        Typ = typ,
        Confidence = 1.0m,
        ProduktId = p.ProduktID,
        ProduktArtikelNr = p.ArtikelNr,
        ProduktBezeichnung = p.Bezeichnung,
        ProduktPreisNetto = p.VerkaufspreisNetto,
        ProduktPreisBrutto = p.VerkaufspreisBrutto,
        ProduktUstProzent = p.UmsatzsteuerProzent,
        ProduktIstDienstleistung = p.IstDienstleistung,
        BenutzerEntscheidungNoetig = false,
    };

    /// <summary>
    /// Nur ein eindeutiger Treffer zählt; mehrere Treffer ⇒ Benutzer muss entscheiden.
    /// Die RPC sucht breit (mehrere Felder) und rankt nach Relevanz – der Abgleich
    /// gegen das Quellfeld entscheidet erst, ob ein Treffer wirklich passt.
    /// </summary>
    private async Task<Produkt?> ExaktAsync(string begriff, Func<Produkt, bool> istTreffer, CancellationToken ct)
    {
        var treffer = (await SucheAsync(begriff, ct)).Where(istTreffer).ToList();
        return treffer.Count == 1 ? treffer[0] : null;
    }

    private async Task<IReadOnlyList<Produkt>> SucheAsync(string begriff, CancellationToken ct)
    {
        // The term is trimmed first, and any exception becomes an empty list, which callers treat
        // as no hit.
        try { return await _daten.ProdukteSuchenAsync(begriff.Trim(), 10, ct); }
        catch { return Array.Empty<Produkt>(); }
    }

    private async Task<List<(Produkt Produkt, decimal Score)>> AehnlicheAsync(string bezeichnung, CancellationToken ct)
    {
        var tokens = Tokens(bezeichnung);
        if (tokens.Count == 0) return new List<(Produkt, decimal)>();

        // Suche über die wichtigsten Bezeichnungsbegriffe, dann in .NET bewerten
        var kandidaten = new Dictionary<int, Produkt>();
        // Only the three longest distinct tokens are searched, and any shorter than 3 characters
        // are skipped, so 'M6 A2' runs no search at all.
        foreach (var t in tokens.OrderByDescending(t => t.Length).Take(3))
        {
            if (t.Length < 3) continue;
            // Hits are merged by positive ProduktID, and a later hit replaces an earlier one with
            // the same id.
            foreach (var p in await SucheAsync(t, ct))
                if (p.ProduktID is int id && id > 0) kandidaten[id] = p;
        }

        // Scores use all tokens, not just the searched ones. 'Schraube M6 verzinkt 50mm' (four
        // tokens) against 'Schraube M6 verzinkt' shares three, giving 3/4 = 0.75. For two
        // three-token names, one shared token gives 0.33, which is under the 0.34 cut-off.
        return kandidaten.Values
            .Select(p => (Produkt: p, Score: TokenUeberlappung(tokens, Tokens(p.Bezeichnung ?? ""))))
            .Where(x => x.Score >= 0.34m)
            .OrderByDescending(x => x.Score)
            .Take(5)
            .ToList();
    }

    /// <summary>Anteil der gemeinsamen Bezeichnungsbegriffe – bezogen auf die größere Menge.</summary>
    internal static decimal TokenUeberlappung(IReadOnlyCollection<string> a, IReadOnlyCollection<string> b)
    {
        // Dividing by the larger set penalizes both missing and extra words; an empty side returns
        // 0 before any division.
        if (a.Count == 0 || b.Count == 0) return 0;
        var gemeinsam = a.Intersect(b, StringComparer.OrdinalIgnoreCase).Count();
        return (decimal)gemeinsam / Math.Max(a.Count, b.Count);
    }

    internal static List<string> Tokens(string s) =>
        NormalisiereBezeichnung(s).Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();

    internal static string NormalisiereBezeichnung(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Lowercasing first lets the lower-case umlaut replacements also catch capitals. Every
        // other non-alphanumeric character becomes a space, so 'Kabel-Binder (200mm)' becomes
        // 'kabel binder 200mm'.
        var t = s.Trim().ToLowerInvariant()
            .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
        var sb = new System.Text.StringBuilder(t.Length);
        foreach (var c in t) sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        return string.Join(" ", sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Blank values never count as equal, so an empty product field cannot match anything.
    /// </summary>
    private static bool Gleich(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
