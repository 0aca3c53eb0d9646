/*
 * Reads and writes contracts and their receipt links through the Supabase PostgREST client, always
 * scoped to the active company taken from DatabaseSupabase. Each public method first calls
 * EnsureSessionValidAsync and only then GetFirmaIdOrThrow, and every filter or inserted row uses
 * that company id rather than one supplied by the caller. New rows pass through ZeileFuerAnlage,
 * Kategorie and Tag so inserts and updates store the same normalized values. Updates use
 * optimistic concurrency: they match on the caller's version, write version plus one, and report
 * Veraltet when no row matched. Database errors for a missing table or column are turned into the
 * dedicated exceptions or the NichtEingerichtet state.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Verträge und die Zuordnung von Belegen zu ihnen in Supabase. Abruf und Schreiben jeweils mit explizitem
/// Firmenfilter, fremde oder Phantom-IDs tun nichts, fehlt die Migration → <see cref="VertraegeStand.NichtEingerichtet"/>.
/// </summary>
public sealed class SupabaseVertraegeRepository : IVertraegeRepository
{
    // Abrufseite. Firmen mit vielen Belegen überschreiten die 1000-Zeilen-Grenze des PostgREST-Abrufs
    // sonst stillschweigend.
    private const int Seite = 1000;

    /// <summary>
    /// Supplies the Postgrest client, session refresh and the active company; it is shared by all
    /// methods and must not be null.
    /// </summary>
    private readonly DatabaseSupabase _db;

    public SupabaseVertraegeRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Current user id for the ErstelltVon and GeaendertVon audit columns. It is null when there is
    /// no current company entry or no user id, and Guid.Empty is treated the same way.
    /// </summary>
    private Guid? Benutzer => _db.CurrentBenutzerFirma?.User_Id is { } u && u != Guid.Empty ? u : null;

    public async Task<VertraegeStand> LadenAsync(CancellationToken ct = default)
    {
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        // The company is read once and reused for both fetches and for the check after them.
        var firma = _db.GetFirmaIdOrThrow();
        try
        {
            // Two sequential paged fetches, so a company switch can happen between or during them.
            var vertraege = await AlleAsync<Vertrag>(firma, ct);
            var zuordnungen = await AlleAsync<VertragBelegZuordnung>(firma, ct);
            // Die aktive Firma kann sich während des (mehrseitigen) Abrufs ändern — dann wären Verträge
            // und Zuordnungen verschiedener Mandanten vermischt.
            if (firma != _db.GetFirmaIdOrThrow()) throw new InvalidOperationException("Die aktive Firma wurde während des Abrufs gewechselt.");
            // Eingerichtet is true only on this path. Any exception other than the
            // missing-migration case, including the company-switch error above, reaches the
            // caller.
            return new VertraegeStand { Eingerichtet = true, Vertraege = vertraege, Zuordnungen = zuordnungen };
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            // A missing migration yields the shared NichtEingerichtet state instead of an
            // exception.
            return VertraegeStand.NichtEingerichtet;
        }
    }

    public async Task<int> AnlegenAsync(Vertrag vertrag, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(vertrag);
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firma = _db.GetFirmaIdOrThrow();
        // The row is built with the session's company and user, not with values the caller may
        // have set on vertrag.
        var zeile = ZeileFuerAnlage(vertrag, firma, Benutzer);
        try
        {
            // Representation asks the database to send the inserted row back, which is how the
            // generated Id and ErstelltAm reach the caller; an empty answer is treated as an
            // error.
            var antwort = await _db.Client.From<Vertrag>()
                .Insert(zeile, new Supabase.Postgrest.QueryOptions { Returning = Supabase.Postgrest.QueryOptions.ReturnType.Representation }, ct);
            var angelegt = antwort?.Models?.FirstOrDefault()
                ?? throw new InvalidOperationException("Die Datenbank hat den neuen Vertrag nicht zurückgegeben.");
            // The caller's object is only updated after a successful insert. Version 1 matches the
            // value ZeileFuerAnlage wrote.
            vertrag.Id = angelegt.Id;
            vertrag.FirmaId = firma;
            vertrag.Version = 1;
            vertrag.ErstelltAm = angelegt.ErstelltAm;
            vertrag.ErstelltVon = zeile.ErstelltVon;
            return angelegt.Id;
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            // The migration check runs before the column check, so a missing table is reported as
            // such even if its text would also mention kategorie.
            throw new VertraegeNichtEingerichtetException(ex);
        }
        catch (Exception ex) when (IstKategorieSpalteFehlt(ex))
        {
            throw KategorieSpalteFehlt(ex);
        }
    }

    public async Task<VertragAenderung> AendernAsync(Vertrag v, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(v);
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firma = _db.GetFirmaIdOrThrow();
        // Example: the caller holds version 4, so the update filters on version 4 and writes 5. If
        // another writer already wrote 5, no row matches.
        var neueVersion = v.Version + 1;
        try
        {
            // Rewrites every editable field with the same normalization as ZeileFuerAnlage.
            // FirmaId, ErstelltVon and AutomatischAb are not written here; AutomatischAb is
            // changed only by AutomatikSetzenAsync.
            var antwort = await _db.Client.From<Vertrag>()
                .Filter("id", Operator.Equals, v.Id)
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("version", Operator.Equals, v.Version)
                .Set(x => x.Bezeichnung, v.Bezeichnung ?? string.Empty)
                .Set(x => x.Art, v.Art)
                .Set(x => x.Lieferant, v.Lieferant ?? string.Empty)
                .Set(x => x.LieferantUstId, v.LieferantUstId)
                .Set(x => x.LieferantIban, v.LieferantIban)
                .Set(x => x.Vertragsnummer, v.Vertragsnummer)
                .Set(x => x.Kundennummer, v.Kundennummer)
                .Set(x => x.Kategorie, Kategorie(v.Kategorie))
                .Set(x => x.Betrag, Math.Round(v.Betrag, 2))
                .Set(x => x.BetragVariabel, v.BetragVariabel)
                .Set(x => x.Steuersatz, v.Steuersatz)
                .Set(x => x.PreisaenderungenJson, v.PreisaenderungenJson)
                .Set(x => x.IntervallMonate, Math.Clamp(v.IntervallMonate, 1, 120))
                .Set(x => x.ErsteFaelligkeit, Tag(v.ErsteFaelligkeit))
                .Set(x => x.ImVoraus, v.ImVoraus)
                .Set(x => x.Dauerrechnung, v.Dauerrechnung)
                .Set(x => x.Beginn, Tag(v.Beginn))
                .Set(x => x.MindestlaufzeitMonate, Math.Max(0, v.MindestlaufzeitMonate))
                .Set(x => x.VerlaengerungMonate, Math.Max(0, v.VerlaengerungMonate))
                .Set(x => x.KuendigungsfristWert, Math.Max(0, v.KuendigungsfristWert))
                .Set(x => x.KuendigungsfristEinheit, v.KuendigungsfristEinheit)
                .Set(x => x.GekuendigtAm, Tag(v.GekuendigtAm))
                .Set(x => x.GekuendigtZum, Tag(v.GekuendigtZum))
                .Set(x => x.DateiPfad, v.DateiPfad)
                .Set(x => x.DateiName, v.DateiName)
                .Set(x => x.Notiz, v.Notiz)
                .Set(x => x.ErledigteHinweiseJson, v.ErledigteHinweiseJson)
                .Set(x => x.Archiviert, v.Archiviert)
                .Set(x => x.Version, neueVersion)
                .Set(x => x.GeaendertAm, DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc))
                .Set(x => x.GeaendertVon, Benutzer)
                .Update(null, ct);
            var zeilen = antwort?.Models;
            // No returned row means the version, id or company did not match. The caller's object
            // is left unchanged so it can reload.
            if (zeilen is null || zeilen.Count <= 0) return VertragAenderung.Veraltet;
            // The local version moves forward only after the database confirmed the write, keeping
            // the next update's filter in step.
            v.Version = neueVersion;
            v.GeaendertVon = Benutzer;
            return VertragAenderung.Gespeichert;
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            throw new VertraegeNichtEingerichtetException(ex);
        }
        catch (Exception ex) when (IstKategorieSpalteFehlt(ex))
        {
            throw KategorieSpalteFehlt(ex);
        }
    }

    /// <summary>
    /// Same version check as AendernAsync, but only AutomatischAb and the change columns are
    /// written; passing null for ab clears the value.
    /// </summary>
    public async Task<VertragAenderung> AutomatikSetzenAsync(Vertrag v, DateTime? ab, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(v);
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firma = _db.GetFirmaIdOrThrow();
        var neueVersion = v.Version + 1;
        try
        {
            var antwort = await _db.Client.From<Vertrag>()
                .Filter("id", Operator.Equals, v.Id)
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("version", Operator.Equals, v.Version)
                .Set(x => x.AutomatischAb, Tag(ab))
                .Set(x => x.Version, neueVersion)
                .Set(x => x.GeaendertAm, DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc))
                .Set(x => x.GeaendertVon, Benutzer)
                .Update(null, ct);
            var zeilen = antwort?.Models;
            if (zeilen is null || zeilen.Count <= 0) return VertragAenderung.Veraltet;
            v.Version = neueVersion;
            // Stores the date part locally, matching the date-only value Tag wrote to the
            // database.
            v.AutomatischAb = ab?.Date;
            v.GeaendertVon = Benutzer;
            return VertragAenderung.Gespeichert;
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            throw new VertraegeNichtEingerichtetException(ex);
        }
        catch (Exception ex) when (IstAutomatikSpalteFehlt(ex))
        {
            // Only the automatisch_ab column check applies here, since this update does not write
            // kategorie.
            throw new VertragsAutomatikNichtEingerichtetException(ex);
        }
    }

    /// <summary>
    /// Returns true whenever both deletes finish without an exception, including when no row
    /// matched.
    /// </summary>
    public async Task<bool> LoeschenAsync(int vertragId, CancellationToken ct = default)
    {
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firma = _db.GetFirmaIdOrThrow();
        try
        {
            // Jeweils mit Mandanten- und Objektfilter. Die Zuordnungen zuerst, damit kein verwaister
            // Belegbezug zurückbleibt, falls sich der Vertrag selbst nicht entfernen lässt.
            await _db.Client.From<VertragBelegZuordnung>()
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("vertrag_id", Operator.Equals, vertragId)
                .Delete(null, ct);
            // Runs only if the link delete succeeded; a failure there stops before the contract is
            // touched.
            await _db.Client.From<Vertrag>()
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("id", Operator.Equals, vertragId)
                .Delete(null, ct);
            return true;
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            throw new VertraegeNichtEingerichtetException(ex);
        }
    }

    /// <summary>
    /// Builds a fresh row: the company comes from the session, dates are cut to whole days, and no
    /// Id is sent. A unique violation, found in the message or in the inner exception's message, is
    /// checked before the migration case and reported as SchonZugeordnet instead of an error.
    /// </summary>
    public async Task<ZuordnungAnlage> ZuordnenAsync(VertragBelegZuordnung zuordnung, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(zuordnung);
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firma = _db.GetFirmaIdOrThrow();
        var zeile = new VertragBelegZuordnung
        {
            FirmaId = firma,
            VertragId = zuordnung.VertragId,
            BelegId = zuordnung.BelegId,
            PeriodeVon = Tag(zuordnung.PeriodeVon),
            PeriodeBis = Tag(zuordnung.PeriodeBis),
            ErstelltVon = Benutzer
        };
        try
        {
            var antwort = await _db.Client.From<VertragBelegZuordnung>()
                .Insert(zeile, new Supabase.Postgrest.QueryOptions { Returning = Supabase.Postgrest.QueryOptions.ReturnType.Representation }, ct);
            var angelegt = antwort?.Models?.FirstOrDefault()
                ?? throw new InvalidOperationException("Die Datenbank hat die Zuordnung nicht zurückgegeben.");
            // Only Id and FirmaId are copied back; the caller's period dates keep any time part
            // they had.
            zuordnung.Id = angelegt.Id;
            zuordnung.FirmaId = firma;
            return ZuordnungAnlage.Zugeordnet;
        }
        catch (Exception ex) when (DbUniqueViolation.IstPostgrest(ex.Message) || DbUniqueViolation.IstPostgrest(ex.InnerException?.Message))
        {
            // Die Zuordnung besteht bereits.
            return ZuordnungAnlage.SchonZugeordnet;
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            throw new VertraegeNichtEingerichtetException(ex);
        }
    }

    /// <summary>
    /// Deletes by link id within the active company and returns true even if nothing matched.
    /// </summary>
    public async Task<bool> ZuordnungAufhebenAsync(int zuordnungId, CancellationToken ct = default)
    {
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firma = _db.GetFirmaIdOrThrow();
        try
        {
            await _db.Client.From<VertragBelegZuordnung>()
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("id", Operator.Equals, zuordnungId)
                .Delete(null, ct);
            return true;
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            throw new VertraegeNichtEingerichtetException(ex);
        }
    }

    /// <summary>
    /// Die Zeile, die beim Anlegen geschrieben wird — ohne Kennung (PostgreSQL vergibt sie).
    /// Als eigene Funktion prüfbar.
    /// </summary>
    internal static Vertrag ZeileFuerAnlage(Vertrag v, int firma, Guid? verfasser) => new()
    {
        FirmaId = firma,
        Bezeichnung = v.Bezeichnung ?? string.Empty,
        Art = v.Art,
        Lieferant = v.Lieferant ?? string.Empty,
        LieferantUstId = v.LieferantUstId,
        LieferantIban = v.LieferantIban,
        Vertragsnummer = v.Vertragsnummer,
        Kundennummer = v.Kundennummer,
        Kategorie = Kategorie(v.Kategorie),
        Betrag = Math.Round(v.Betrag, 2),
        BetragVariabel = v.BetragVariabel,
        Steuersatz = v.Steuersatz,
        PreisaenderungenJson = v.PreisaenderungenJson,
        IntervallMonate = Math.Clamp(v.IntervallMonate, 1, 120),
        ErsteFaelligkeit = Tag(v.ErsteFaelligkeit),
        ImVoraus = v.ImVoraus,
        Dauerrechnung = v.Dauerrechnung,
        Beginn = Tag(v.Beginn),
        MindestlaufzeitMonate = Math.Max(0, v.MindestlaufzeitMonate),
        VerlaengerungMonate = Math.Max(0, v.VerlaengerungMonate),
        KuendigungsfristWert = Math.Max(0, v.KuendigungsfristWert),
        KuendigungsfristEinheit = v.KuendigungsfristEinheit,
        GekuendigtAm = Tag(v.GekuendigtAm),
        GekuendigtZum = Tag(v.GekuendigtZum),
        DateiPfad = v.DateiPfad,
        DateiName = v.DateiName,
        Notiz = v.Notiz,
        ErledigteHinweiseJson = v.ErledigteHinweiseJson,
        Archiviert = v.Archiviert,
        Version = 1,
        ErstelltVon = verfasser
    };

    /// <summary>
    /// Empty or whitespace-only text becomes null. Otherwise it is trimmed and cut to 300
    /// characters, so "  Strom  " becomes "Strom" and a 350-character text keeps its first 300.
    /// </summary>
    internal static string? Kategorie(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var wert = text.Trim();
        return wert.Length > 300 ? wert[..300] : wert;
    }

    /// <summary>
    /// PostgREST nennt die fehlende Spalte (PGRST204); andere Meldungen beginnen mit anderen Kennungen
    /// (42501 Berechtigung, 23503 Schlüssel) und dürfen so nicht als veraltetes Schema gedeutet werden.
    /// </summary>
    internal static bool IstKategorieSpalteFehlt(Exception ex)
    {
        // Collects the error text through the shared Fehlertext helper so wrapped exceptions are
        // searched as well.
        var text = BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnenNichtVerfuegbarException.Fehlertext(ex);
        // Both parts must appear: a PGRST204 about another column, or a message that only names
        // kategorie, does not count.
        return text.Contains("PGRST204", StringComparison.Ordinal)
            && text.Contains("kategorie", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Meldung von PostgREST, wenn die Datenbank <c>automatisch_ab</c> nicht kennt: PGRST204 beim Schreiben,
    /// 42703 beim Lesen. Der Namensbestandteil allein reicht nicht.
    /// </summary>
    internal static bool IstAutomatikSpalteFehlt(Exception ex)
    {
        var text = BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnenNichtVerfuegbarException.Fehlertext(ex);
        // The code and the column name are both required, covering write and read errors for the
        // same column.
        return (text.Contains("PGRST204", StringComparison.Ordinal) || text.Contains("42703", StringComparison.Ordinal))
            && text.Contains("automatisch_ab", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the original exception as the inner exception so the PostgREST text stays available.
    /// </summary>
    private static InvalidOperationException KategorieSpalteFehlt(Exception ex) =>
        new("In dieser Datenbank fehlt Migration 328 (Spalte eingangbuch_vertraege.kategorie). "
            + "Ein Administrator muss sie einspielen.", ex);

    /// <summary>
    /// Drops the time and marks the value as Utc without shifting it. A local 15:30 on some day
    /// becomes midnight of that same calendar day, so the stored day never moves by a time-zone
    /// offset.
    /// </summary>
    internal static DateTime Tag(DateTime tag) => DateTime.SpecifyKind(tag.Date, DateTimeKind.Utc);

    /// <summary>
    /// Null stays null, so optional dates pass through unchanged.
    /// </summary>
    internal static DateTime? Tag(DateTime? tag) => tag is null ? null : Tag(tag.Value);

    /// <summary>Alle Zeilen einer Firma, seitenweise — der erste Abruf endet nach 1000 Zeilen.</summary>
    private async Task<List<T>> AlleAsync<T>(int firma, CancellationToken ct) where T : global::Supabase.Postgrest.Models.BaseModel, new()
    {
        // Collects the pages in id order, which keeps page boundaries stable between requests.
        var alle = new List<T>();
        var ab = 0;
        while (true)
        {
            // Range is inclusive: the first request asks for rows 0 to 999 and the next for 1000
            // to 1999.
            var antwort = await _db.Client.From<T>()
                .Filter("firma_id", Operator.Equals, firma)
                .Order("id", Ordering.Ascending)
                .Range(ab, ab + Seite - 1)
                .Get(ct);
            var seite = antwort.Models.Count;
            alle.AddRange(antwort.Models);
            // A short page ends the loop. Example: 2350 rows give pages of 1000, 1000 and 350, and
            // the last one stops. Exactly 1000 rows take one more request that returns 0.
            if (seite < Seite) break;
            // Advances by the rows received, which is always Seite at this point.
            ab += seite;
        }
        return alle;
    }
}
