/*
 * Reads and writes a company's payment methods through the Supabase Postgrest client, and finds
 * where their names are used in customers and payment receipts. Every public method first calls
 * EnsureSessionValidAsync, then takes the company id from GetFirmaIdOrThrow and limits its reads
 * and writes to that id. Changes and deletes use an optimistic version check: the caller passes
 * the version it read, and a mismatch surfaces as ZahlungsartKonfliktException. In load, create,
 * change and delete, an error that IstMigrationFehlt accepts becomes NichtEingerichtet or
 * ZahlungsartenNichtEingerichtetException.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Interfaces;
using BribeRio.SharedModels.Zahlungsarten;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>
    /// Zahlungsarten als Stammverzeichnis je Firma.
    ///
    /// <para>Die <b>Namen</b> sind der Schlüssel: der Kunde und der Zahlungseingang tragen nur den
    /// Namen als Text und keinen Fremdschlüssel.</para>
    /// </summary>
    public sealed class SupabaseZahlungsartenRepository : IZahlungsartenQuelle
    {
        /// <summary>
        /// Row cap for a load, and the upper bound to which ZuletztVerwendetAsync clamps its
        /// requested count.
        /// </summary>
        private const int HoechstAnzahl = 1000;

        private readonly DatabaseSupabase _db;

        public SupabaseZahlungsartenRepository(DatabaseSupabase db) =>
            _db = db ?? throw new ArgumentNullException(nameof(db));

        /// <summary>
        /// Loads at most 1000 rows sorted by name, so a company with more rows sees only the first
        /// 1000. Mapping the IstMigrationFehlt case to NichtEingerichtet lets callers tell an empty
        /// list (Eingerichtet true, no rows) from a feature that is not set up.
        /// </summary>
        public async Task<ZahlungsartenStand> LadeAsync(CancellationToken ct = default)
        {
            await _db.EnsureSessionValidAsync(ct: ct);
            var firma = _db.GetFirmaIdOrThrow();

            try
            {
                var antwort = await _db.Client
                    .From<ZahlungsartZeile>()
                    .Filter("firma_id", Constants.Operator.Equals, firma)
                    .Order("name", Constants.Ordering.Ascending)
                    .Limit(HoechstAnzahl)
                    .Get(ct);

                return new ZahlungsartenStand
                {
                    Eingerichtet = true,
                    Zeilen = antwort.Models.ToList(),
                };
            }
            catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
            {
                return ZahlungsartenStand.NichtEingerichtet;
            }
        }

        /// <summary>
        /// Inserts a copy with the session's company id, the trimmed name (null becomes empty) and
        /// Version 1, so the caller's FirmaId and Version are ignored. The caller's Id is kept,
        /// which lets a repeated insert be recognised by that Id.
        /// </summary>
        public async Task<ZahlungsartZeile> AnlegenAsync(
            ZahlungsartZeile zeile,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(zeile);

            await _db.EnsureSessionValidAsync(ct: ct);
            var firma = _db.GetFirmaIdOrThrow();
            var neu = new ZahlungsartZeile
            {
                Id = zeile.Id,
                FirmaId = firma,
                Name = (zeile.Name ?? "").Trim(),
                Eigen = zeile.Eigen,
                Ausgeblendet = zeile.Ausgeblendet,
                Version = 1,
            };

            try
            {
                var antwort = await _db.Client.From<ZahlungsartZeile>().Insert(neu, new QueryOptions
                {
                    Returning = QueryOptions.ReturnType.Representation,
                }, ct);

                var gemeldet = antwort.Models.FirstOrDefault();
                if (gemeldet is null)
                {
                    // Keine Zeile zurückgemeldet: die angelegte Zeile noch einmal nach der Id lesen.
                    gemeldet = await NachIdAsync(zeile.Id, firma, ct)
                        ?? throw new InvalidOperationException("Die angelegte Zahlungsart ließ sich nicht lesen.");
                }
                return gemeldet;
            }
            catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
            {
                throw new ZahlungsartenNichtEingerichtetException();
            }
            catch (Exception ex) when (DbUniqueViolation.IstPostgrest(ex.Message))
            {
                // Die Zeile mit dieser Id kann bereits da sein (Doppelklick oder verlorene Antwort).
                var vorhanden = await NachIdAsync(zeile.Id, firma, ct);
                // If this company already has a row with that Id, the earlier insert counts as a
                // success and that row is returned; otherwise the unique violation becomes
                // ZahlungsartDoppeltException, with the original error as inner exception.
                if (vorhanden is not null)
                    return vorhanden;
                throw new ZahlungsartDoppeltException(ex);
            }
        }

        /// <summary>
        /// The update matches only while the row still carries the version the caller read, and the
        /// same update raises it by one. Example: read at version 3, the filter asks for version =
        /// 3 and sets 4. If someone else saved first, the row is at 4, nothing matches, and a
        /// conflict is thrown.
        /// </summary>
        public async Task AendernAsync(
            Guid id,
            int gelesenerStand,
            string? neuerName,
            bool? ausgeblendet,
            CancellationToken ct = default)
        {
            // At least one field must be given; otherwise the update would only bump the version.
            if (neuerName is null && ausgeblendet is null)
                throw new ArgumentException("Nichts zu ändern.", nameof(neuerName));

            await _db.EnsureSessionValidAsync(ct: ct);
            var firma = _db.GetFirmaIdOrThrow();

            try
            {
                var aenderung = _db.Client
                    .From<ZahlungsartZeile>()
                    .Filter("id", Constants.Operator.Equals, id.ToString())
                    .Filter("firma_id", Constants.Operator.Equals, firma)
                    .Filter("version", Constants.Operator.Equals, gelesenerStand)
                    .Set(x => x.Version, gelesenerStand + 1);
                if (neuerName is not null)
                    aenderung = aenderung.Set(x => x.Name, neuerName.Trim());
                if (ausgeblendet is { } schalter)
                    aenderung = aenderung.Set(x => x.Ausgeblendet, schalter);
                var antwort = await aenderung.Update(cancellationToken: ct);

                // No returned rows means the filters matched nothing: the id is gone, belongs to
                // another company, or its version has moved on.
                var geaendert = antwort?.Models;
                if (geaendert is null || geaendert.Count == 0)
                    throw new ZahlungsartKonfliktException();
            }
            catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
            {
                throw new ZahlungsartenNichtEingerichtetException();
            }
            catch (Exception ex)
                when (ex is not ZahlungsartKonfliktException && DbUniqueViolation.IstPostgrest(ex.Message))
            {
                // The conflict thrown above is excluded from this filter so it passes through
                // unchanged instead of being read as a duplicate.
                throw new ZahlungsartDoppeltException(ex);
            }
        }

        /// <summary>
        /// The result of the delete call is not read, so success is judged by lookups before and
        /// after it, all with the same id, company and version filters.
        /// </summary>
        public async Task LoeschenAsync(
            Guid id,
            int gelesenerStand,
            CancellationToken ct = default)
        {
            await _db.EnsureSessionValidAsync(ct: ct);
            var firma = _db.GetFirmaIdOrThrow();

            try
            {
                // Builds a fresh query on each call, so the check and the delete use identical
                // conditions.
                IPostgrestTable<ZahlungsartZeile> Wo() => _db.Client
                    .From<ZahlungsartZeile>()
                    .Filter("id", Constants.Operator.Equals, id.ToString())
                    .Filter("firma_id", Constants.Operator.Equals, firma)
                    .Filter("version", Constants.Operator.Equals, gelesenerStand);

                // Nur löschen, wenn die Zeile im gelesenen Stand noch da ist; danach darf sie
                // nach der Id nicht mehr zu finden sein.
                var betroffen = await Wo().Get(ct);
                if (betroffen.Models.Count == 0)
                    throw new ZahlungsartKonfliktException();

                await Wo().Delete(cancellationToken: ct);

                // If the row still exists by id, the delete matched nothing. For example, its
                // version changed between the check and the delete. This is reported as a
                // conflict.
                if (await NachIdAsync(id, firma, ct) is not null)
                    throw new ZahlungsartKonfliktException();
            }
            catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
            {
                throw new ZahlungsartenNichtEingerichtetException();
            }
        }

        /// <summary>
        /// Returns up to anzahl names, newest row id first, with duplicates kept. The count is
        /// clamped, so 0 or a negative value asks for 1 and 5000 asks for 1000. Customers with an
        /// empty Zahlungsart are skipped.
        /// </summary>
        public async Task<IReadOnlyList<string>> ZuletztVerwendetAsync(
            ZahlungsartKontext kontext,
            int anzahl,
            CancellationToken ct = default)
        {
            var anzahlNach = Math.Clamp(anzahl, 1, HoechstAnzahl);
            await _db.EnsureSessionValidAsync(ct: ct);
            var firma = _db.GetFirmaIdOrThrow();

            if (kontext == ZahlungsartKontext.Kunde)
            {
                var kunden = await _db.Client.From<Kunde>()
                    .Select("id,Zahlungsart")
                    .Filter("firma_id", Constants.Operator.Equals, firma)
                    .Filter("Zahlungsart", Constants.Operator.NotEqual, "")
                    .Order("id", Constants.Ordering.Descending)
                    .Limit(anzahlNach)
                    .Get(ct);
                return kunden.Models.Select(k => k.Zahlungsart).ToList();
            }

            // For receipts the context picks the link column: Eingangsbuch requires eingangbuch_id
            // > 0, and any other context requires dokument_id > 0.
            var eingaenge = await _db.Client.From<ZahlungseingangModel>()
                .Select("id,zahlungsart")
                .Filter("firma_id", Constants.Operator.Equals, firma)
                .Filter(
                    kontext == ZahlungsartKontext.Eingangsbuch ? "eingangbuch_id" : "dokument_id",
                    Constants.Operator.GreaterThan,
                    0)
                // Nur Zahlungen ohne externen Schlüssel oder aus einem Masse-Lauf.
                .Or(
                [
                    new QueryFilter("external_reference_key", Constants.Operator.Is, "null"),
                    new QueryFilter(
                        "external_reference_key",
                        Constants.Operator.Like,
                        "MASSE*"),
                ])
                .Order("id", Constants.Ordering.Descending)
                .Limit(anzahlNach)
                .Get(ct);
            return eingaenge.Models.Select(z => z.Zahlungsart).ToList();
        }

        /// <summary>
        /// Counts the company's customers and receipts whose payment-method text equals name
        /// exactly; a null name is matched as the empty string.
        /// </summary>
        public async Task<ZahlungsartVerwendung> VerwendungAsync(
            string name,
            CancellationToken ct = default)
        {
            await _db.EnsureSessionValidAsync(ct: ct);
            var firma = _db.GetFirmaIdOrThrow();

            var kunden = await _db.Client.From<Kunde>()
                .Select("id")
                .Filter("firma_id", Constants.Operator.Equals, firma)
                .Filter("Zahlungsart", Constants.Operator.Equals, name ?? "")
                .Count(global::Supabase.Postgrest.Constants.CountType.Exact, ct);
            var eingaenge = await _db.Client.From<ZahlungseingangModel>()
                .Select("id")
                .Filter("firma_id", Constants.Operator.Equals, firma)
                .Filter("zahlungsart", Constants.Operator.Equals, name ?? "")
                .Count(global::Supabase.Postgrest.Constants.CountType.Exact, ct);
            return new ZahlungsartVerwendung(kunden, eingaenge);
        }

        /// <summary>
        /// Replaces the text alt with neu on the company's matching customers only, leaving
        /// receipts as they are. Each changed customer's Aenderungsdatum is stamped with the local
        /// time as text in dd.MM.yyyy HH:mm:ss with invariant culture.
        /// </summary>
        public async Task<int> KundenUmbenennenAsync(
            string alt,
            string neu,
            CancellationToken ct = default)
        {
            await _db.EnsureSessionValidAsync(ct: ct);
            var firma = _db.GetFirmaIdOrThrow();

            // Vorher zählen: die Zahl der betroffenen Kunden wird zurückgegeben.
            var anzahl = await _db.Client.From<Kunde>()
                .Select("id")
                .Filter("firma_id", Constants.Operator.Equals, firma)
                .Filter("Zahlungsart", Constants.Operator.Equals, alt)
                .Count(global::Supabase.Postgrest.Constants.CountType.Exact, ct);
            // With no matches the update is skipped, so no customer gets a new change date.
            if (anzahl == 0)
                return 0;

            var jetzt = DateTime.Now.ToString(
                "dd.MM.yyyy HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture);
            // Minimal return sends no rows back, so the count taken before the update is what the
            // method returns.
            await _db.Client.From<Kunde>()
                .Filter("firma_id", Constants.Operator.Equals, firma)
                .Filter("Zahlungsart", Constants.Operator.Equals, alt)
                .Set(k => k.Zahlungsart, neu)
                .Set(k => k.Aenderungsdatum, jetzt)
                .Update(new QueryOptions { Returning = QueryOptions.ReturnType.Minimal }, ct);
            return anzahl;
        }

        /// <summary>
        /// Finds one payment method by id within the company, or null. It is used after an insert
        /// returns no row or hits a duplicate, and to confirm a delete.
        /// </summary>
        private async Task<ZahlungsartZeile?> NachIdAsync(Guid id, int firma, CancellationToken ct)
        {
            var antwort = await _db.Client.From<ZahlungsartZeile>()
                .Filter("id", Constants.Operator.Equals, id.ToString())
                .Filter("firma_id", Constants.Operator.Equals, firma)
                .Get(ct);
            return antwort.Models.FirstOrDefault();
        }
    }
}
