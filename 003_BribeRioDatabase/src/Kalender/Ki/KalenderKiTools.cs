/*
 * Turns calendar and ERP lookups into named tools for a language-model assistant. Definitionen
 * lists each tool's name, a description and a JSON parameter schema, and AusfuehrenAsync takes one
 * call by name with its JSON argument string and returns a JSON string. Event and free-slot
 * queries read from IKalenderKiDaten; the other tools need the optional IKalenderKiAktionen, whose
 * permission flags decide which definitions are offered and are checked again in each handler. The
 * create, move, cancel and delete tools do not apply anything: they add a KalenderKiVorschlag to
 * an internal list, which the caller drains with EntnehmeVorschlaege. Failures come back as a JSON
 * object with a single "fehler" message; only cancellation is rethrown.
 */
using System.Globalization;
using System.Text.Json;
using BribeRio.SharedModels.Kalender;

namespace BribeRio.Database.Kalender.Ki;

public sealed class KalenderKiTools
{
    /// <summary>
    /// Tool names used both in the definitions and in the switch of AusfuehrenAsync, so a renamed
    /// constant changes the tool the model sees and the dispatch together.
    /// </summary>
    public const string TermineAbfragen = "termine_abfragen";
    public const string FreieSlotsFinden = "freie_slots_finden";
    public const string KategorienAuflisten = "kategorien_auflisten";
    public const string KundeSuchen = "kunde_suchen";
    public const string TerminAnlegen = "termin_anlegen";
    public const string TerminVerschieben = "termin_verschieben";
    public const string TerminAbsagen = "termin_absagen";
    public const string TerminLoeschen = "termin_loeschen";
    public const string BelegSuchen = "beleg_suchen";
    public const string OffeneRechnungen = "offene_rechnungen";
    public const string UrlaubPruefen = "urlaub_pruefen";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for every JSON result built
    /// here except Fehler.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Required source of events, working hours and the current time; the constructor rejects null.
    /// </summary>
    private readonly IKalenderKiDaten _daten;
    /// <summary>
    /// Optional; when null, only the event and free-slot tools are offered, and every other handler
    /// returns an error or skips the check that needs it.
    /// </summary>
    private readonly IKalenderKiAktionen? _aktionen;
    /// <summary>
    /// Proposals collected by the create, move, cancel and delete handlers across calls until
    /// EntnehmeVorschlaege takes them; the list belongs to this instance.
    /// </summary>
    private readonly List<KalenderKiVorschlag> _vorschlaege = [];

    public KalenderKiTools(IKalenderKiDaten daten, IKalenderKiAktionen? aktionen = null)
    {
        _daten = daten ?? throw new ArgumentNullException(nameof(daten));
        _aktionen = aktionen;
    }

    /// <summary>
    /// Returns a copy before clearing, so the caller keeps its proposals and a second call right
    /// after returns an empty list.
    /// </summary>
    public IReadOnlyList<KalenderKiVorschlag> EntnehmeVorschlaege()
    {
        var ergebnis = _vorschlaege.ToList();
        _vorschlaege.Clear();
        return ergebnis;
    }

    // --- Tool-Definitionen ---

    private static readonly KalenderKiToolDefinition DefTermineAbfragen = new()
    {
        Name = TermineAbfragen,
        Beschreibung =
            "Liefert die Termine/Ereignisse des Kalenders in einem Datumsbereich. " +
            "Nutze dies, bevor du Aussagen ueber den Kalender machst.",
        ParameterSchemaJson = """
        {"type":"object","properties":{
          "von":{"type":"string","description":"Startdatum yyyy-MM-dd"},
          "bis":{"type":"string","description":"Enddatum inklusive yyyy-MM-dd"},
          "kunde":{"type":"string"},
          "text":{"type":"string"}
        },"required":["von","bis"]}
        """
    };

    private static readonly KalenderKiToolDefinition DefFreieSlots = new()
    {
        Name = FreieSlotsFinden,
        Beschreibung = "Findet freie Zeitfenster innerhalb der Arbeitszeit in einem Datumsbereich.",
        ParameterSchemaJson = """
        {"type":"object","properties":{
          "von":{"type":"string"},"bis":{"type":"string"},
          "dauerMinuten":{"type":"integer"}
        },"required":["von","bis","dauerMinuten"]}
        """
    };

    private static readonly KalenderKiToolDefinition DefKategorien = new()
    {
        Name = KategorienAuflisten,
        Beschreibung = "Listet die verfuegbaren Termin-Kategorien (id + name). Nutze die id beim Anlegen.",
        ParameterSchemaJson = """{"type":"object","properties":{}}"""
    };

    private static readonly KalenderKiToolDefinition DefKundeSuchen = new()
    {
        Name = KundeSuchen,
        Beschreibung =
            "Sucht Kunden per Name und liefert Kandidaten (id + name). Nutze die id beim " +
            "Anlegen, wenn ein Kunde gemeint ist. Bei mehreren Treffern frage nach.",
        ParameterSchemaJson = """{"type":"object","properties":{"name":{"type":"string"}},"required":["name"]}"""
    };

    /// <summary>
    /// The description tells the model the same two time forms that AnlegenAsync parses, start/ende
    /// or datum/uhrzeit, so changes to either should stay in step.
    /// </summary>
    private static readonly KalenderKiToolDefinition DefAnlegen = new()
    {
        Name = TerminAnlegen,
        Beschreibung =
            "Schlaegt einen neuen Termin/eine Erinnerung vor (Benutzer bestaetigt). Zeit ENTWEDER " +
            "'start'(+'ende') als 'yyyy-MM-dd HH:mm' ODER 'datum'('yyyy-MM-dd' oder relativ wie " +
            "'naechsten Freitag')(+'uhrzeit' 'HH:mm'). Fehlt die Uhrzeit, wird ein Entwurf gezeigt " +
            "und nachgefragt. 'kategorie' Name (z. B. 'Erinnerung' fuer Erinnerungen). " +
            "'dokumentId'/'belegNummer'/'belegTyp' aus beleg_suchen, wenn ein Beleg gemeint ist. " +
            "'kundeId' aus kunde_suchen.",
        ParameterSchemaJson = """
        {"type":"object","properties":{
          "titel":{"type":"string"},
          "start":{"type":"string"},"ende":{"type":"string"},
          "datum":{"type":"string"},"uhrzeit":{"type":"string"},
          "ganztaegig":{"type":"boolean"},
          "kategorie":{"type":"string"},
          "kundeId":{"type":"integer"},"dokumentId":{"type":"integer"},
          "belegNummer":{"type":"string"},"belegTyp":{"type":"string"},
          "ort":{"type":"string"},"beschreibung":{"type":"string"}
        },"required":["titel"]}
        """
    };

    private static readonly KalenderKiToolDefinition DefVerschieben = new()
    {
        Name = TerminVerschieben,
        Beschreibung =
            "Schlaegt vor, einen bestehenden Termin (terminId aus termine_abfragen) auf eine neue " +
            "Zeit zu verschieben.",
        ParameterSchemaJson = """
        {"type":"object","properties":{
          "terminId":{"type":"integer"},
          "neuerStart":{"type":"string"},"neuesEnde":{"type":"string"}
        },"required":["terminId","neuerStart"]}
        """
    };

    private static readonly KalenderKiToolDefinition DefAbsagen = new()
    {
        Name = TerminAbsagen,
        Beschreibung = "Schlaegt vor, einen Termin abzusagen (Status Abgesagt).",
        ParameterSchemaJson = """{"type":"object","properties":{"terminId":{"type":"integer"}},"required":["terminId"]}"""
    };

    private static readonly KalenderKiToolDefinition DefLoeschen = new()
    {
        Name = TerminLoeschen,
        Beschreibung = "Schlaegt vor, einen Termin zu loeschen.",
        ParameterSchemaJson = """{"type":"object","properties":{"terminId":{"type":"integer"}},"required":["terminId"]}"""
    };

    private static readonly KalenderKiToolDefinition DefBelegSuchen = new()
    {
        Name = BelegSuchen,
        Beschreibung =
            "Sucht Belege (Angebot/Rechnung/Auftrag/Lieferschein) per Nummer (z. B. AN-2026-14), " +
            "Kunde und/oder Typ. Nutze dies, um eine erwaehnte Beleg-Nummer zu verifizieren/" +
            "verknuepfen. Erfinde nie eine Nummer.",
        ParameterSchemaJson = """
        {"type":"object","properties":{
          "nummer":{"type":"string"},"kunde":{"type":"string"},
          "typ":{"type":"string","enum":["Angebot","Rechnung","Auftrag","Lieferschein"]}
        }}
        """
    };

    private static readonly KalenderKiToolDefinition DefOffeneRechnungen = new()
    {
        Name = OffeneRechnungen,
        Beschreibung = "Liefert die offenen (unbezahlten) Rechnungen + Betraege eines Kunden.",
        ParameterSchemaJson = """{"type":"object","properties":{"kunde":{"type":"string"}},"required":["kunde"]}"""
    };

    /// <summary>
    /// Only 'von' is required here; UrlaubPruefenAsync uses 'von' as the end date when 'bis' is
    /// missing.
    /// </summary>
    private static readonly KalenderKiToolDefinition DefUrlaubPruefen = new()
    {
        Name = UrlaubPruefen,
        Beschreibung =
            "Prueft genehmigte Abwesenheiten (Urlaub/Krankheit/...) im Zeitraum. Nutze dies, " +
            "um auf Urlaubskonflikte hinzuweisen.",
        ParameterSchemaJson = """
        {"type":"object","properties":{"von":{"type":"string"},"bis":{"type":"string"}},
         "required":["von"]}
        """
    };

    /// <summary>
    /// Builds a new list on every read, so a change of the permission flags shows up at the next
    /// read.
    /// </summary>
    public IReadOnlyList<KalenderKiToolDefinition> Definitionen
    {
        get
        {
            // The two read-only calendar tools are always offered, even without an actions object.
            var liste = new List<KalenderKiToolDefinition>
            {
                DefTermineAbfragen, DefFreieSlots
            };
            // Lookups and write proposals are offered only with an actions object; each write tool
            // also needs its own permission flag, and the handlers check those flags again because
            // AusfuehrenAsync dispatches by name whether or not the tool was offered.
            if (_aktionen is not null)
            {
                liste.Add(DefKategorien);
                liste.Add(DefKundeSuchen);
                liste.Add(DefBelegSuchen);
                liste.Add(DefOffeneRechnungen);
                liste.Add(DefUrlaubPruefen);
                if (_aktionen.DarfAnlegen)
                {
                    liste.Add(DefAnlegen);
                }
                if (_aktionen.DarfBearbeiten)
                {
                    liste.Add(DefVerschieben);
                    liste.Add(DefAbsagen);
                }
                if (_aktionen.DarfLoeschen)
                {
                    liste.Add(DefLoeschen);
                }
            }
            return liste;
        }
    }

    /// <summary>
    /// Parses the arguments once, routes by tool name and turns any failure into an error JSON
    /// string; the model always gets a text answer.
    /// </summary>
    public async Task<string> AusfuehrenAsync(KalenderKiToolAufruf call, CancellationToken ct)
    {
        try
        {
            // An empty or whitespace argument string is treated as an empty object; malformed JSON
            // throws here and is returned through the general catch as an error message.
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(call.ArgumenteJson) ? "{}" : call.ArgumenteJson);
            JsonElement args = doc.RootElement;

            return call.Name switch
            {
                TermineAbfragen => await TermineAbfragenAsync(args, ct),
                FreieSlotsFinden => await FreieSlotsAsync(args, ct),
                KategorienAuflisten => await KategorienAsync(ct),
                KundeSuchen => await KundeSuchenAsync(args, ct),
                TerminAnlegen => await AnlegenAsync(args, ct),
                TerminVerschieben => await VerschiebenAsync(args, ct),
                TerminAbsagen => await StatusAktionAsync(args, KalenderKiAktion.Absagen, ct),
                TerminLoeschen => await StatusAktionAsync(args, KalenderKiAktion.Loeschen, ct),
                BelegSuchen => await BelegSuchenAsync(args, ct),
                OffeneRechnungen => await OffeneRechnungenAsync(args, ct),
                UrlaubPruefen => await UrlaubPruefenAsync(args, ct),
                _ => Fehler($"Unbekanntes Tool '{call.Name}'.")
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller stops instead of handing the model an error
            // string.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, such as a number GetInt32 cannot hold, becomes the "fehler"
            // message.
            return Fehler(ex.Message);
        }
    }

    /// <summary>
    /// Lists events for an inclusive date range, optionally filtered by customer name and title
    /// text, as compact JSON.
    /// </summary>
    private async Task<string> TermineAbfragenAsync(JsonElement args, CancellationToken ct)
    {
        if (!TryDatum(args, "von", out DateTime von))
        {
            return Fehler("Parameter 'von' fehlt/ungueltig (yyyy-MM-dd).");
        }
        if (!TryDatum(args, "bis", out DateTime bis))
        {
            return Fehler("Parameter 'bis' fehlt/ungueltig (yyyy-MM-dd).");
        }
        // Reversed bounds are swapped rather than rejected.
        if (bis < von)
        {
            (von, bis) = (bis, von);
        }
        // Caps the range at 366 days after von; a 500-day request is cut to 366 days.
        if ((bis - von).TotalDays > 366)
        {
            bis = von.AddDays(366);
        }

        string? kunde = TryString(args, "kunde");
        string? text = TryString(args, "text");

        // One day is added to bis so the events of the last requested day fall inside the range
        // handed to EventsAsync.
        IReadOnlyList<CalendarEventModel> events = await _daten.EventsAsync(von.Date, bis.Date.AddDays(1), ct);

        // Masked events are left out; the customer and text filters are case-insensitive substring
        // matches and apply only when given; results are sorted by start and cut to 100, so anzahl
        // is at most 100.
        var treffer = events
            .Where(e => !e.IstMaskiert)
            .Where(e => string.IsNullOrWhiteSpace(kunde)
                        || (e.KundeName?.Contains(kunde, StringComparison.OrdinalIgnoreCase) ?? false))
            .Where(e => string.IsNullOrWhiteSpace(text)
                        || (e.Titel?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderBy(e => e.Start)
            .Take(100)
            .Select(e => new
            {
                id = e.TerminId,
                titel = e.Titel,
                start = e.Start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                ende = e.Ende.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                ganztaegig = e.Ganztaegig,
                status = e.Status.ToString(),
                kunde = string.IsNullOrWhiteSpace(e.KundeName) ? null : e.KundeName,
                quelle = e.IstVirtuell ? "ERP" : "Termin"
            })
            .ToList();

        // anzahl counts the entries actually returned, after the cut to 100.
        return JsonSerializer.Serialize(new { anzahl = treffer.Count, termine = treffer }, Json);
    }

    /// <summary>
    /// Finds free windows of at least the requested length inside the working hours over a date
    /// range capped at 92 days.
    /// </summary>
    private async Task<string> FreieSlotsAsync(JsonElement args, CancellationToken ct)
    {
        if (!TryDatum(args, "von", out DateTime von))
        {
            return Fehler("Parameter 'von' fehlt/ungueltig.");
        }
        if (!TryDatum(args, "bis", out DateTime bis))
        {
            return Fehler("Parameter 'bis' fehlt/ungueltig.");
        }
        // A missing, unparsable, zero or negative duration is rejected before any data is read.
        if (!TryInt(args, "dauerMinuten", out int dauer) || dauer <= 0)
        {
            return Fehler("Parameter 'dauerMinuten' fehlt/ungueltig.");
        }

        if (bis < von)
        {
            (von, bis) = (bis, von);
        }
        // Longer ranges are cut to 92 days after von, after the same swap as in
        // TermineAbfragenAsync.
        if ((bis - von).TotalDays > 92)
        {
            bis = von.AddDays(92);
        }

        IReadOnlyList<CalendarEventModel> events = await _daten.EventsAsync(von.Date, bis.Date.AddDays(1), ct);

        // All-day and masked events do not count as occupied time, so an all-day entry does not
        // block the slots of its day.
        var belegte = events
            .Where(e => !e.Ganztaegig && !e.IstMaskiert)
            .Select(e => (e.Start, e.Ende));

        // The slot search gets the range, the working hours from the data source, the duration and
        // the occupied intervals; at most 50 slots are returned.
        var freie = KalenderFreieSlotsHelper.FreieSlots(
                von, bis, _daten.ArbeitszeitVon, _daten.ArbeitszeitBis, dauer, belegte)
            .Take(50)
            .Select(s => new
            {
                von = s.Von.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                bis = s.Bis.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            })
            .ToList();

        return JsonSerializer.Serialize(new { anzahl = freie.Count, slots = freie }, Json);
    }

    /// <summary>
    /// Returns the available categories as id/name pairs.
    /// </summary>
    private async Task<string> KategorienAsync(CancellationToken ct)
    {
        if (_aktionen is null)
        {
            return Fehler("Aktionen nicht verfuegbar.");
        }
        IReadOnlyList<KalenderKiNameId> kats = await _aktionen.KategorienAsync(ct);
        return JsonSerializer.Serialize(new { kategorien = kats.Select(k => new { id = k.Id, name = k.Name }) }, Json);
    }

    /// <summary>
    /// Searches customers by name and returns at most the first 8 hits, so the model can ask back
    /// when several match.
    /// </summary>
    private async Task<string> KundeSuchenAsync(JsonElement args, CancellationToken ct)
    {
        if (_aktionen is null)
        {
            return Fehler("Aktionen nicht verfuegbar.");
        }
        string? name = TryString(args, "name");
        if (string.IsNullOrWhiteSpace(name))
        {
            return Fehler("Parameter 'name' fehlt.");
        }
        IReadOnlyList<KalenderKiNameId> kunden = await _aktionen.KundenSuchenAsync(name, ct);
        return JsonSerializer.Serialize(
            new { treffer = kunden.Take(8).Select(k => new { id = k.Id, name = k.Name }) }, Json);
    }

    /// <summary>
    /// Builds a create proposal from the model's arguments, with conflict and absence hints, and
    /// returns only a status JSON.
    /// </summary>
    private async Task<string> AnlegenAsync(JsonElement args, CancellationToken ct)
    {
        if (_aktionen is null || !_aktionen.DarfAnlegen)
        {
            return Fehler("Keine Berechtigung zum Anlegen.");
        }
        string? titel = TryString(args, "titel");
        if (string.IsNullOrWhiteSpace(titel))
        {
            return Fehler("Parameter 'titel' fehlt.");
        }

        // Counts as all-day only for JSON true or a string that parses to true.
        bool ganztaegig = TryBool(args, "ganztaegig");

        // Zeit: entweder 'start'(+'ende') ODER 'datum'('yyyy-MM-dd') + 'uhrzeit'('HH:mm').
        bool vollstaendig = true;
        string? fehlt = null;
        DateTime start;
        DateTime ende;
        // An explicit start wins; a missing end or one not after the start becomes one hour after
        // start, so start 10:00 with end 09:00 gives 10:00–11:00.
        if (TryDateTime(args, "start", out start))
        {
            if (!TryDateTime(args, "ende", out ende) || ende <= start)
            {
                ende = start.AddHours(1);
            }
        }
        else
        {
            string? datumText = TryString(args, "datum");
            // 'datum' is tried as a plain date first; only when that fails is the raw text
            // resolved relative to the data source's current time.
            if (!TryDatum(args, "datum", out DateTime datum))
            {
                // Relativ/unscharf ('naechsten Freitag', 'morgen') aufloesen.
                DateTime? relativ = KalenderRelativDatum.Aufloesen(datumText, _daten.Jetzt);
                if (relativ is null)
                {
                    return Fehler("Parameter 'datum' fehlt/ungueltig (yyyy-MM-dd oder z. B. " +
                                  "'naechsten Freitag').");
                }
                datum = relativ.Value;
            }
            // With a time of day the entry runs one hour; a time also wins over the all-day flag.
            if (TryUhrzeit(args, "uhrzeit", out TimeSpan zeit))
            {
                start = datum.Date + zeit;
                ende = start.AddHours(1);
            }
            else if (ganztaegig)
            {
                start = datum.Date;
                ende = datum.Date.AddDays(1);
            }
            else
            {
                // Without a time and not all-day, the proposal becomes a draft at 09:00–10:00 with
                // "Uhrzeit" as the missing part, and the card gets an edit action.
                start = datum.Date.AddHours(9);
                ende = start.AddHours(1);
                vollstaendig = false;
                fehlt = "Uhrzeit";
            }
        }

        // A numeric 'kategorieId' wins; otherwise a given category name is turned into an id via
        // KategorieSicherstellenAsync.
        int? kategorieId = TryIntOpt(args, "kategorieId");
        string? kategorieName = TryString(args, "kategorie");
        if (kategorieId is null && !string.IsNullOrWhiteSpace(kategorieName))
        {
            int id = await _aktionen.KategorieSicherstellenAsync(kategorieName, ct);
            kategorieId = id;
        }
        int? dokumentId = TryIntOpt(args, "dokumentId");
        string? belegNummer = TryString(args, "belegNummer");
        string? belegTyp = TryString(args, "belegTyp");

        // 0 is passed as the candidate's id because the entry does not exist yet.
        string? konflikt = await KonfliktTextAsync(0, start, ende, ct);
        // Abwesenheiten im Zeitraum des Termins.
        IReadOnlyList<KalenderKiAbwesenheit> abwesend =
            await _aktionen.AbwesenheitenAsync(start.Date, ende.Date, ct);
        // Only the first absence is named, the rest are counted: three absences give the first
        // one's name and kind plus "(und 2 weitere)".
        string? abwesenheitText = abwesend.Count > 0
            ? $"Hinweis: {abwesend[0].MitarbeiterName} ist am {start:dd.MM.} im {abwesend[0].Art}" +
              (abwesend.Count > 1 ? $" (und {abwesend.Count - 1} weitere)" : "")
            : null;

        // Karten-Aktionen: Beleg oeffnen (wenn verknuepft) +
        // freie Zeiten an diesem Tag + Aendern (bei Entwurf).
        var aktionen = new List<KalenderKiKartenAktion>();
        // A document link adds an open action labelled with the document type, or "Beleg" when the
        // type is missing, and carries the document id as payload.
        if (dokumentId is int did)
        {
            aktionen.Add(new KalenderKiKartenAktion
            {
                Typ = KalenderKiAktionTyp.AngebotOeffnen,
                Label = (belegTyp ?? "Beleg") + " öffnen",
                Payload = did.ToString()
            });
        }
        // The free-slots action carries the start day as yyyy-MM-dd, so the card can look up other
        // times on the same day.
        aktionen.Add(new KalenderKiKartenAktion
        {
            Typ = KalenderKiAktionTyp.FreieSlots,
            Label = "Freie Zeiten",
            Payload = start.ToString("yyyy-MM-dd")
        });
        if (!vollstaendig)
        {
            aktionen.Add(new KalenderKiKartenAktion { Typ = KalenderKiAktionTyp.Aendern, Label = "Ändern" });
        }

        // A complete proposal shows the time span via Spanne; a draft shows only weekday and date
        // with the time marked as open.
        string zusammenfassung = vollstaendig
            ? $"Neuer Termin: {Spanne(start, ende)} · {titel}"
            : $"Entwurf: {start:ddd dd.MM.} · {titel} (Uhrzeit offen)";

        // Each proposal gets a fresh GUID in "N" form (32 hex digits without hyphens), so the
        // caller can tell several proposals from one turn apart.
        _vorschlaege.Add(new KalenderKiVorschlag
        {
            Id = Guid.NewGuid().ToString("N"),
            Aktion = KalenderKiAktion.Anlegen,
            Zusammenfassung = zusammenfassung,
            KonfliktText = konflikt,
            UrlaubsHinweis = abwesenheitText,
            IstVollstaendig = vollstaendig,
            FehlendeAngabe = fehlt,
            Titel = titel,
            Start = start,
            Ende = ende,
            Ganztaegig = ganztaegig,
            KategorieId = kategorieId,
            KundeId = TryIntOpt(args, "kundeId"),
            DokumentId = dokumentId,
            BelegNummer = belegNummer,
            BelegTyp = belegTyp,
            Ort = TryString(args, "ort") ?? "",
            Beschreibung = TryString(args, "beschreibung") ?? "",
            Aktionen = aktionen
        });
        // The model gets only the summary and the hints, not the proposal's id, and is told the
        // proposal was shown to the user.
        return JsonSerializer.Serialize(new
        {
            status = "vorschlag_angezeigt",
            vorschlag = "anlegen",
            vollstaendig,
            fehlt,
            eintrag = zusammenfassung,
            konflikt = konflikt,
            urlaub = abwesenheitText
        }, Json);
    }

    /// <summary>
    /// Builds a move proposal for an existing appointment; the new end defaults to the
    /// appointment's original length.
    /// </summary>
    private async Task<string> VerschiebenAsync(JsonElement args, CancellationToken ct)
    {
        if (_aktionen is null || !_aktionen.DarfBearbeiten)
        {
            return Fehler("Keine Berechtigung zum Bearbeiten.");
        }
        if (!TryInt(args, "terminId", out int id))
        {
            return Fehler("Parameter 'terminId' fehlt.");
        }
        // The appointment is loaded before the new start is checked, so an unknown id is reported
        // even when the start is missing too.
        KalenderTermin? termin = await _aktionen.TerminLadenAsync(id, ct);
        if (termin is null)
        {
            return Fehler($"Termin {id} nicht gefunden.");
        }
        if (!TryDateTime(args, "neuerStart", out DateTime neuStart))
        {
            return Fehler("Parameter 'neuerStart' fehlt/ungueltig.");
        }
        // Keeps the original length: a 90-minute appointment moved to 14:00 without a new end runs
        // 14:00–15:30, and an end not after the new start is replaced the same way.
        TimeSpan dauer = termin.EndeZeit - termin.StartZeit;
        DateTime neuEnde = TryDateTime(args, "neuesEnde", out DateTime e) ? e : neuStart + dauer;
        if (neuEnde <= neuStart)
        {
            neuEnde = neuStart + dauer;
        }

        // The appointment's own id is passed with the new times for the conflict check.
        string? konflikt = await KonfliktTextAsync(id, neuStart, neuEnde, ct);
        string zusammenfassung = $"Verschieben: „{termin.Titel}“ → {Spanne(neuStart, neuEnde)}";
        _vorschlaege.Add(new KalenderKiVorschlag
        {
            Id = Guid.NewGuid().ToString("N"),
            Aktion = KalenderKiAktion.Verschieben,
            Zusammenfassung = zusammenfassung,
            KonfliktText = konflikt,
            TerminId = id,
            Titel = termin.Titel,
            Start = neuStart,
            Ende = neuEnde
        });
        return JsonSerializer.Serialize(new
        {
            status = "vorschlag_angezeigt",
            vorschlag = "verschieben",
            eintrag = zusammenfassung,
            konflikt = konflikt
        }, Json);
    }

    /// <summary>
    /// Shared handler for cancel and delete, which differ only in the permission they need and the
    /// verb in the summary.
    /// </summary>
    private async Task<string> StatusAktionAsync(JsonElement args, KalenderKiAktion aktion, CancellationToken ct)
    {
        // Delete needs DarfLoeschen and cancel needs DarfBearbeiten; without an actions object
        // both count as not allowed.
        bool darf = aktion == KalenderKiAktion.Loeschen
            ? (_aktionen?.DarfLoeschen ?? false)
            : (_aktionen?.DarfBearbeiten ?? false);
        if (_aktionen is null || !darf)
        {
            return Fehler("Keine Berechtigung.");
        }
        if (!TryInt(args, "terminId", out int id))
        {
            return Fehler("Parameter 'terminId' fehlt.");
        }
        KalenderTermin? termin = await _aktionen.TerminLadenAsync(id, ct);
        if (termin is null)
        {
            return Fehler($"Termin {id} nicht gefunden.");
        }

        string verb = aktion == KalenderKiAktion.Loeschen ? "Löschen" : "Absagen";
        string zusammenfassung =
            $"{verb}: „{termin.Titel}“ ({termin.StartZeit:dd.MM.yyyy HH:mm})";
        // The proposal keeps the appointment's current times, so the user sees which entry is
        // affected.
        _vorschlaege.Add(new KalenderKiVorschlag
        {
            Id = Guid.NewGuid().ToString("N"),
            Aktion = aktion,
            Zusammenfassung = zusammenfassung,
            TerminId = id,
            Titel = termin.Titel,
            Start = termin.StartZeit,
            Ende = termin.EndeZeit
        });
        return JsonSerializer.Serialize(new
        {
            status = "vorschlag_angezeigt",
            vorschlag = aktion.ToString().ToLowerInvariant(),
            eintrag = zusammenfassung
        }, Json);
    }

    /// <summary>Ueberschneidung mit den eigenen Terminen des aktuellen Benutzers.</summary>
    private async Task<string?> KonfliktTextAsync(int eigeneId, DateTime start, DateTime ende, CancellationToken ct)
    {
        // Without an actions object there is no current user to compare against, so no conflict
        // text is made.
        if (_aktionen is null)
        {
            return null;
        }
        // Loads the whole days from the start date to the end date, one extra day included, as the
        // pool of possible overlaps.
        IReadOnlyList<CalendarEventModel> umgebung =
            await _daten.EventsAsync(start.Date, ende.Date.AddDays(1), ct);
        // Only real appointments of the current user count: virtual ERP entries and events without
        // an appointment id are dropped, and the event status is cast to the appointment status
        // enum.
        IEnumerable<KalenderTermin> termine = umgebung
            .Where(e => !e.IstVirtuell && e.TerminId is not null && e.BenutzerId == _aktionen.AktuellerBenutzer)
            .Select(e => new KalenderTermin
            {
                Id = e.TerminId!.Value,
                User_Id = e.BenutzerId ?? Guid.Empty,
                StartZeit = e.Start,
                EndeZeit = e.Ende,
                Status = (BribeRio.SharedModels.Enums.KalenderTerminStatus)e.Status
            });

        // The candidate is built with the given id, the current user and the proposed times, and
        // checked against that pool.
        IReadOnlyList<KalenderTermin> konflikte = KalenderKonfliktService.FindeKonflikte(
            new KalenderTermin { Id = eigeneId, User_Id = _aktionen.AktuellerBenutzer, StartZeit = start, EndeZeit = ende },
            termine);
        if (konflikte.Count == 0)
        {
            return null;
        }
        // Names only the first conflict and counts the rest, as in "und 2 weiteren" for three
        // conflicts.
        KalenderTermin k = konflikte[0];
        return $"Überschneidet sich mit „{k.Titel}“ ({k.StartZeit:HH:mm}–{k.EndeZeit:HH:mm})" +
               (konflikte.Count > 1 ? $" und {konflikte.Count - 1} weiteren" : "");
    }

    /// <summary>
    /// Same-day spans show weekday, date and start time, then only the end time, as in
    /// "10:00–11:00"; spans over several days show date and time on both sides.
    /// </summary>
    private static string Spanne(DateTime s, DateTime e)
    {
        return s.Date == e.Date
            ? $"{s:ddd dd.MM. HH:mm}–{e:HH:mm}"
            : $"{s:dd.MM. HH:mm} – {e:dd.MM. HH:mm}";
    }

    /// <summary>
    /// Needs a number or a customer name; the type is optional and passed on as given.
    /// </summary>
    private async Task<string> BelegSuchenAsync(JsonElement args, CancellationToken ct)
    {
        if (_aktionen is null)
        {
            return Fehler("Aktionen nicht verfuegbar.");
        }
        string? nummer = TryString(args, "nummer");
        string? kunde = TryString(args, "kunde");
        string? typ = TryString(args, "typ");
        if (string.IsNullOrWhiteSpace(nummer) && string.IsNullOrWhiteSpace(kunde))
        {
            return Fehler("Mindestens 'nummer' oder 'kunde' angeben.");
        }
        IReadOnlyList<KalenderKiBelegTreffer> treffer =
            await _aktionen.BelegeSuchenAsync(nummer, kunde, typ, ct);
        return SerialisiereBelege(treffer);
    }

    /// <summary>
    /// Returns the open invoices of a customer, in the same JSON shape as the document search.
    /// </summary>
    private async Task<string> OffeneRechnungenAsync(JsonElement args, CancellationToken ct)
    {
        if (_aktionen is null)
        {
            return Fehler("Aktionen nicht verfuegbar.");
        }
        string? kunde = TryString(args, "kunde");
        if (string.IsNullOrWhiteSpace(kunde))
        {
            return Fehler("Parameter 'kunde' fehlt.");
        }
        IReadOnlyList<KalenderKiBelegTreffer> treffer =
            await _aktionen.OffeneRechnungenAsync(kunde, ct);
        return SerialisiereBelege(treffer);
    }

    /// <summary>
    /// Lists absences over a date range; without a valid 'bis' the range is just the 'von' day.
    /// </summary>
    private async Task<string> UrlaubPruefenAsync(JsonElement args, CancellationToken ct)
    {
        if (_aktionen is null)
        {
            return Fehler("Aktionen nicht verfuegbar.");
        }
        if (!TryDatum(args, "von", out DateTime von))
        {
            return Fehler("Parameter 'von' fehlt/ungueltig.");
        }
        if (!TryDatum(args, "bis", out DateTime bis))
        {
            bis = von;
        }
        IReadOnlyList<KalenderKiAbwesenheit> abwesenheiten =
            await _aktionen.AbwesenheitenAsync(von.Date, bis.Date, ct);
        return JsonSerializer.Serialize(new
        {
            anzahl = abwesenheiten.Count,
            abwesenheiten = abwesenheiten.Select(a => new
            {
                name = a.MitarbeiterName,
                art = a.Art,
                von = a.Von.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                bis = a.Bis.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            })
        }, Json);
    }

    /// <summary>
    /// Shared JSON shape for document hits; dates are yyyy-MM-dd in invariant culture and 'faellig'
    /// is null when there is no due date.
    /// </summary>
    private static string SerialisiereBelege(IReadOnlyList<KalenderKiBelegTreffer> treffer)
    {
        return JsonSerializer.Serialize(new
        {
            anzahl = treffer.Count,
            belege = treffer.Select(b => new
            {
                id = b.Id,
                nummer = b.Nummer,
                typ = b.Typ,
                kunde = b.KundeName,
                datum = b.Datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                betrag = b.Brutto,
                restbetrag = b.OffenerBetrag,
                ueberfaellig = b.Ueberfaellig,
                faellig = b.Faelligkeit?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            })
        }, Json);
    }

    // --- Hilfen ---

    private static string Fehler(string msg)
    {
        // Uses the default options; the anonymous property is already named "fehler", so the
        // output matches the other results.
        return JsonSerializer.Serialize(new { fehler = msg });
    }

    /// <summary>
    /// True only for a string property that parses in invariant culture; a string with a time of
    /// day also parses, and callers that need only the date take .Date.
    /// </summary>
    private static bool TryDatum(JsonElement a, string n, out DateTime v)
    {
        v = default;
        return a.TryGetProperty(n, out JsonElement e)
               && e.ValueKind == JsonValueKind.String
               && DateTime.TryParse(e.GetString(), CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out v);
    }

    private static bool TryDateTime(JsonElement a, string n, out DateTime v)
    {
        return TryDatum(a, n, out v);
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string; a number that is fractional or does not fit an
    /// int makes GetInt32 throw, which AusfuehrenAsync turns into an error message.
    /// </summary>
    private static bool TryInt(JsonElement a, string n, out int v)
    {
        v = 0;
        if (!a.TryGetProperty(n, out JsonElement e))
        {
            return false;
        }
        if (e.ValueKind == JsonValueKind.Number)
        {
            v = e.GetInt32();
            return true;
        }
        return e.ValueKind == JsonValueKind.String && int.TryParse(e.GetString(), out v);
    }

    /// <summary>
    /// Maps a missing or unparsable value to null, so optional ids stay unset instead of becoming
    /// 0.
    /// </summary>
    private static int? TryIntOpt(JsonElement a, string n)
    {
        return TryInt(a, n, out int v) ? v : null;
    }

    /// <summary>
    /// Returns null for a missing or non-string property, so numbers or booleans sent for text
    /// fields count as absent.
    /// </summary>
    private static string? TryString(JsonElement a, string n)
    {
        return a.TryGetProperty(n, out JsonElement e) && e.ValueKind == JsonValueKind.String
            ? e.GetString()
            : null;
    }

    /// <summary>
    /// Returns false for a missing property, JSON false, other kinds and strings that do not parse
    /// to true.
    /// </summary>
    private static bool TryBool(JsonElement a, string n)
    {
        return a.TryGetProperty(n, out JsonElement e)
               && (e.ValueKind == JsonValueKind.True ||
                   (e.ValueKind == JsonValueKind.String &&
                    bool.TryParse(e.GetString(), out bool v) && v));
    }

    /// <summary>
    /// Parses a time of day such as "14:30" in invariant culture into a TimeSpan, which
    /// AnlegenAsync adds to the date.
    /// </summary>
    private static bool TryUhrzeit(JsonElement a, string n, out TimeSpan zeit)
    {
        zeit = default;
        return a.TryGetProperty(n, out JsonElement e)
               && e.ValueKind == JsonValueKind.String
               && TimeSpan.TryParse(e.GetString(), CultureInfo.InvariantCulture, out zeit);
    }
}
