/*
 * Builds lookup tables once from lists of users, documents, customers and products, then fills in
 * missing author and record details on change entries. The constructor indexes users by login Guid
 * and by numeric id, documents by id and by a "type|number" key, and customers and products by id,
 * skipping null entries. Anreichern only reads these tables: it resolves the author first, then
 * the target according to its kind, and returns a copy made with `with`. Through Leer, every
 * lookup misses, so each entry comes back unchanged.
 */
using System.Globalization;

namespace BribeRio.SharedModels.Aenderungen;

/// <summary>
/// Nachschlagetabelle, um von einem Änderungssatz auf den Datensatz und den Benutzer zu kommen.
/// </summary>
public sealed class AenderungsKontext
{
    /// <summary>
    /// Keyed by login Guid; users with Guid.Empty are left out, and a later user with the same key
    /// replaces an earlier one.
    /// </summary>
    private readonly Dictionary<Guid, BenutzerFirma> _benutzerNachAnmeldung = new();
    private readonly Dictionary<int, BenutzerFirma> _benutzerNachId = new();
    private readonly Dictionary<int, Dokument>      _belegNachId    = new();
    /// <summary>
    /// Keys come from TypUndNr and are compared case-insensitively, so "re|6" finds a document
    /// stored under "RE|6".
    /// </summary>
    private readonly Dictionary<string, Dokument>   _belegNachTypUndNr = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, Kunde>         _kundeNachId    = new();
    private readonly Dictionary<int, Produkt>       _produktNachId  = new();
    private readonly Func<string, string>           _belegart;

    /// <summary>
    /// <paramref name="belegart"/>: übersetzt den <c>DokumentTyp</c> des Dokuments in die dargestellte
    /// Belegart. Ohne sie bleibt der Typ unverändert.
    /// </summary>
    public AenderungsKontext(
        IEnumerable<BenutzerFirma>? benutzer,
        IEnumerable<Dokument>?      belege,
        IEnumerable<Kunde>?         kunden,
        IEnumerable<Produkt>?       produkte,
        Func<string, string>?       belegart = null)
    {
        // Without a translator the document type is shown as it is.
        _belegart = belegart ?? (t => t);

        foreach (var b in benutzer ?? [])
        {
            if (b is null) continue;
            if (b.User_Id != Guid.Empty) _benutzerNachAnmeldung[b.User_Id] = b;
            if (b.Id > 0)                _benutzerNachId[b.Id] = b;
        }

        foreach (var d in belege ?? [])
        {
            if (d is null) continue;
            // Every document is reachable by ID, but only one with a non-blank type can also be
            // found by type and number.
            _belegNachId[d.ID] = d;
            if (!string.IsNullOrWhiteSpace(d.DokumentTyp))
                _belegNachTypUndNr[TypUndNr(d.DokumentTyp, d.Nr.ToString(CultureInfo.InvariantCulture))] = d;
        }

        foreach (var k in kunden ?? [])
            if (k is not null) _kundeNachId[k.ID] = k;

        foreach (var p in produkte ?? [])
            if (p?.ProduktID is > 0) _produktNachId[p.ProduktID.Value] = p;
    }

    /// <summary>Ergänzt Urheber und Datensatz, sofern sie sich nachschlagen lassen.</summary>
    public Aenderung Anreichern(Aenderung a)
    {
        // A null entry is passed straight back.
        if (a is null) return a!;

        var neu = a;

        // Urheber aus der ZahlId des Benutzers, sofern der Sender ihn nicht schon weiß.
        if (a.Urheber is AenderungsUrheber.Unbekannt or 0)
        {
            BenutzerFirma? bf = null;
            // The login Guid is tried first, and the numeric id only if that finds nobody.
            if (a.BenutzerId is { } bid)                 _benutzerNachAnmeldung.TryGetValue(bid, out bf);
            if (bf is null && a.MitarbeiterId is { } zid) _benutzerNachId.TryGetValue(zid, out bf);

            if (bf is not null)
            {
                // If the user has no display name, the entry's own Wer is kept, and a null Wer
                // becomes "".
                var name = string.IsNullOrWhiteSpace(bf.AnzeigeName) ? a.Wer : bf.AnzeigeName.Trim();
                neu = neu with
                {
                    Urheber       = AenderungsUrheber.Person,
                    BenutzerId    = bf.User_Id == Guid.Empty ? a.BenutzerId    : bf.User_Id,
                    MitarbeiterId = bf.Id     > 0          ? bf.Id           : a.MitarbeiterId,
                    Wer           = name is null ? "" : name,
                };
            }
        }

        switch (a.Ziel.Art)
        {
            case AenderungsZielArt.Beleg:
                Dokument? d = null;
                // A non-numeric target id falls through to the lookup by type and number.
                if (int.TryParse(a.Ziel.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var zidBeleg))
                    _belegNachId.TryGetValue(zidBeleg, out d);

                // Ohne ZahlId: über Art und Nummer aus dem Datensatznamen.
                if (d is null)
                {
                    // For example, DatensatzName "Annahme 6" gives the key "Annahme|6".
                    var typUndNr = ArtUndNummer(a);
                    if (typUndNr is not null) _belegNachTypUndNr.TryGetValue(typUndNr, out d);
                }
                if (d is not null)
                {
                    // The displayed type also starts the name: with type "Rechnung" and Nr 12,
                    // DatensatzName becomes "Rechnung 12".
                    var art = _belegart(d.DokumentTyp ?? "");
                    neu = neu with
                    {
                        Ziel        = new AenderungsZiel(AenderungsZielArt.Beleg, d.ID.ToString(CultureInfo.InvariantCulture)),
                        DatensatzArt  = art,
                        DatensatzName = (art + " " + d.Nr.ToString(CultureInfo.InvariantCulture)).Trim(),
                        Kontext     = string.IsNullOrWhiteSpace(a.Kontext) ? $"{d.KundeVorname} {d.KundeNachname}".Trim() : a.Kontext,
                    };
                }
                break;

            case AenderungsZielArt.Kunde:
                // If the id does not parse or is unknown, the entry stays as it is.
                if (int.TryParse(a.Ziel.Id, out var zKd) && _kundeNachId.TryGetValue(zKd, out var k))
                    neu = neu with
                    {
                        DatensatzName = Erstes($"{k.Vorname} {k.Nachname}".Trim(), a.DatensatzName),
                        Kontext       = string.IsNullOrWhiteSpace(a.Kontext) ? (k.KundenNr ?? "").Trim() : a.Kontext,
                    };
                break;

            case AenderungsZielArt.Artikel:
                // Works like the customer case, with the article number as the fallback context.
                if (int.TryParse(a.Ziel.Id, out var zPr) && _produktNachId.TryGetValue(zPr, out var pr))
                    neu = neu with
                    {
                        DatensatzName = Erstes((pr.Bezeichnung ?? "").Trim(), a.DatensatzName),
                        Kontext       = string.IsNullOrWhiteSpace(a.Kontext) ? (pr.ArtikelNr ?? "").Trim() : a.Kontext,
                    };
                break;
        }

        return neu;
    }

    /// <summary>
    /// Both parts are trimmed, so ("RE ", " 6") gives "RE|6".
    /// </summary>
    private static string TypUndNr(string typ, string nr) => $"{(typ ?? "").Trim()}|{(nr ?? "").Trim()}";

    /// <summary>
    /// Belegart und Nummer aus dem Datensatznamen, wenn der Name aus Art und Nummer besteht -
    /// <c>"RE 26-0.6"</c>, <c>"Tageslauf 39"</c>, <c>"Annahme 6"</c>.
    /// </summary>
    private static string? ArtUndNummer(Aenderung a)
    {
        var name = (a.DatensatzName ?? "").Trim();
        var i    = name.LastIndexOf(' ');
        // A name needs an inner space with text after it; "Tageslauf" alone or a trailing space
        // returns null.
        if (i <= 0 || i == name.Length - 1) return null;

        // Only the part after the last space counts as the number: "RE 26-0.6" gives "26-0.6".
        var nr   = name[(i + 1)..];
        var typ  = (a.DatensatzArt ?? "").Trim();
        // "Dokument" gilt nicht als Art: dann, wie ohne passende Art, zählt alles vor der Nummer.
        if (typ.Length == 0 || typ.Equals("Dokument", StringComparison.OrdinalIgnoreCase)
            || !name.StartsWith(typ, StringComparison.OrdinalIgnoreCase))
            typ = name[..i].Trim();

        // With DatensatzArt "Beleg" and the name "Rechnung 12", the type does not start the name,
        // so the key is "Rechnung|12".
        return TypUndNr(typ, nr);
    }

    /// <summary>
    /// Returns a unless it is blank, otherwise b, with null turned into "".
    /// </summary>
    private static string Erstes(string a, string b)
        => !string.IsNullOrWhiteSpace(a) ? a : (b ?? "");

    public static AenderungsKontext Leer { get; } = new(null, null, null, null, null);
}
