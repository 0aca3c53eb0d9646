/*
 * Reads and writes OSS returns, which are header rows of OssReturn and their OssReturnLine rows,
 * through the Supabase client held by the caller's DatabaseSupabase. Each query is filtered on, or
 * its rows are stamped with, the connection's company id, except the header delete in
 * AddMeldungAsync's recovery, which filters only by Id. Every public method calls
 * EnsureSessionValidAsync before its first request. Reads return one header per period, all
 * headers of a year, or all lines of a header, which are loaded in pages and sorted in memory.
 * Writes create a header with lines, move a header to a new status, or replace a draft. When the
 * line writes fail after the header has changed, the code tries to undo the header change and then
 * rethrows the original exception.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>
    /// OSS-Meldungen über Supabase. Jeder Zugriff läuft über die vom Aufrufer
    /// bereitgestellte <see cref="DatabaseSupabase"/>.
    /// </summary>
    public sealed class SupabaseOssMeldungRepository : IOssMeldungRepository
    {
        /// <summary>
        /// The only source of the client and the company id; FirmaId is read from it on each call,
        /// so a change of FirmenModel affects the next request.
        /// </summary>
        private readonly DatabaseSupabase _db;

        public SupabaseOssMeldungRepository(DatabaseSupabase db)
        {
            // A null connection fails here, not on the first query.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Firma der Verbindung. Jede Anfrage filtert zusätzlich auf <c>firma_id</c>.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        /// <summary>
        /// Returns the header of one year and quarter; if several exist, Id descending with
        /// Limit(1) picks the one with the highest Id.
        /// </summary>
        public async Task<OssReturn?> GetMeldungAsync(int jahr, int quartal)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            var response = await _db.Client
                .From<OssReturn>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.Jahr == jahr)
                .Where(x => x.Quartal == quartal)
                .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(1)
                .Get();
            // Null when no row matched or the response carried no models.
            return response.Models?.FirstOrDefault();
        }

        /// <summary>
        /// All headers of the year, ordered by quarter ascending; the result is an empty list,
        /// never null.
        /// </summary>
        public async Task<IReadOnlyList<OssReturn>> GetMeldungenAsync(int jahr)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            var response = await _db.Client
                .From<OssReturn>()
                .Where(x => x.FirmaId == firmaId && x.Jahr == jahr)
                .Order(x => x.Quartal, Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models ?? new List<OssReturn>();
        }

        /// <summary>
        /// The page function gets the last seen id, applies it through PostgrestSeiten.NachId, and
        /// asks for at most 500 rows (Range 0 to 499) in ascending Id order; z.Id is the key the
        /// loader continues from, and the message is used when a page is invalid.
        /// </summary>
        public async Task<IReadOnlyList<OssReturnLine>> GetZeilenAsync(long meldungId)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            var zeilen = await ExportSeitenLader.LadeAlleNachLongIdAsync(
                async letzteId => (await PostgrestSeiten.NachId(
                        _db.Client.From<OssReturnLine>()
                            .Where(x => x.FirmaId == firmaId && x.MeldungId == meldungId),
                        letzteId)
                    .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                    .Range(0, 499)
                    .Get()).Models ?? new List<OssReturnLine>(),
                z => z.Id,
                "Die Meldezeilen konnten nicht vollständig gelesen werden (ungültige Datenseite).");
            // The final order is built here rather than in the query: consumption country
            // (ordinal), Satzart, departure country with null sorted as empty string, VAT rate,
            // then Id as a tie breaker. Example: two DE lines of the same Satzart, one with no
            // departure country and one with FR; the null one sorts first.
            return zeilen
                .OrderBy(z => z.VerbrauchslandBop, StringComparer.Ordinal)
                .ThenBy(z => z.Satzart)
                .ThenBy(z => z.AbgangslandBop ?? string.Empty, StringComparer.Ordinal)
                .ThenBy(z => z.VatSatz)
                .ThenBy(z => z.Id)
                .ToList();
        }

        public async Task<OssReturn> AddMeldungAsync(OssReturn meldung, IReadOnlyList<OssReturnLine> zeilen)
        {
            // Both checks run before any network call, so invalid input sends nothing.
            if (meldung is null) throw new ArgumentNullException(nameof(meldung));
            OssMeldungSpeicherPruefung.Pruefe(meldung);
            await _db.EnsureSessionValidAsync();
            // Any company id set by the caller is overwritten with the connection's.
            meldung.FirmaId = FirmaId;

            // Vor dem Anlegen den bestehenden Meldungsstand des Zeitraums suchen.
            var vorhanden = await GetMeldungAsync(meldung.Jahr, meldung.Quartal);
            // One header per year and quarter: an existing one of any status blocks the insert.
            if (vorhanden is not null)
            {
                throw new InvalidOperationException(
                    $"Fuer {meldung.Jahr}/Q{meldung.Quartal} existiert bereits ein Meldungsstand " +
                    $"(Id {vorhanden.Id}, Status {vorhanden.Status}). Zwei Staende fuer denselben " +
                    "Zeitraum sind nicht zulaessig.");
            }

            var response = await _db.Client.From<OssReturn>().Insert(meldung);
            // If the insert returns no model, the passed object itself is used as the result and
            // as the source of the line ids.
            var gespeichert = response.Models?.FirstOrDefault() ?? meldung;
            // Lines are written only when there are any; a null or empty list leaves only the
            // header.
            if (zeilen != null && zeilen.Count > 0)
            {
                try
                {
                    foreach (var zeile in zeilen)
                    {
                        // Null entries are skipped here and filtered out again before the insert,
                        // so they are never sent.
                        if (zeile is null) continue;
                        zeile.FirmaId = gespeichert.FirmaId;
                        // Links each line to the stored header's Id and company.
                        zeile.MeldungId = gespeichert.Id;
                    }

                    // All lines go in a single insert call.
                    await _db.Client.From<OssReturnLine>()
                        .Insert(zeilen.Where(z => z is not null).ToList());
                }
                catch
                {
                    // Die Meldung ist bereits angelegt, die Zeilen aber nicht: liesse
                    // man das stehen, bliebe eine Meldung ohne Zeilen zurück. Der
                    // Kopf wird hier deshalb wieder gelöscht.
                    var kopfId = gespeichert.Id;
                    // The delete filters only by the new header's Id.
                    try
                    {
                        await _db.Client.From<OssReturn>()
                            .Where(x => x.Id == kopfId)
                            .Delete();
                    }
                    catch (Exception)
                    {
                        // bewusst ignoriert – die ursprüngliche Ausnahme zeigt das eigentliche Problem
                    }
                    // A bare throw keeps the original exception and stack trace; errors of the
                    // delete are swallowed.
                    throw;
                }
            }
            return gespeichert;
        }

        /// <summary>
        /// Wechselt den Status der Meldung und schreibt die zum Schritt gehörenden
        /// Spalten. Trifft der Filter (FirmaId, Id, gelesener Status, Prüfsumme)
        /// keine Zeile, wird eine <see cref="OssMeldungKonfliktException"/> geworfen.
        /// </summary>
        public async Task<OssReturn> SetzeStatusAsync(
            OssReturn meldung,
            OssReturnStatus nach,
            string benutzer,
            DateTime? zeitpunktUtc = null)
        {
            // Changes the status of the passed header with a conditional update and returns the
            // row the database sends back.
            if (meldung is null) throw new ArgumentNullException(nameof(meldung));

            // Der Stand, auf dem die Prüfung aufsetzt – nicht das Ziel.
            string vorher = string.IsNullOrWhiteSpace(meldung.Status)
                ? "Entwurf"
                : meldung.Status!;

            // Callers can pass a fixed UTC time; otherwise the current UTC time is used.
            DateTime zeitpunkt = zeitpunktUtc ?? DateTime.UtcNow;
            // The columns written below are read from meldung after this call, so the passed
            // object already carries the new step values, even when the update later hits a
            // conflict.
            OssMeldungsWorkflow.Wechsle(meldung, nach, benutzer, zeitpunkt);

            await _db.EnsureSessionValidAsync();
            long id = meldung.Id;
            int firmaId = FirmaId;
            // A null status after the step is written as Entwurf.
            string statusNeu = meldung.Status ?? "Entwurf";

            // Nur die Spalten setzen, die der Schritt festhält.
            var anfrage = _db.Client.From<OssReturn>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.Id == id)
                // Gelesener Status und Prüfsumme müssen noch unverändert sein.
                .Where(x => x.Status == vorher)
                .Filter("berechnung_hash", meldung.BerechnungHash == null
                        ? Supabase.Postgrest.Constants.Operator.Is
                        : Supabase.Postgrest.Constants.Operator.Equals,
                    meldung.BerechnungHash ?? "null")
                .Set(x => x.Status, statusNeu);

            // Only these five targets write extra columns; any other target value changes nothing
            // but the status.
            switch (nach)
            {
                case OssReturnStatus.Geprueft:
                    anfrage = anfrage
                        .Set(x => x.GepruefeAm, meldung.GepruefeAm)
                        .Set(x => x.GepruefeVon, meldung.GepruefeVon);
                    break;
                case OssReturnStatus.Freigegeben:
                    anfrage = anfrage
                        .Set(x => x.FreigegebenAm, meldung.FreigegebenAm)
                        .Set(x => x.FreigegebenVon, meldung.FreigegebenVon);
                    break;
                case OssReturnStatus.Exportiert:
                    anfrage = anfrage
                        .Set(x => x.ExportiertAm, meldung.ExportiertAm)
                        .Set(x => x.ExportiertVon, meldung.ExportiertVon)
                        .Set(x => x.ExportHash, meldung.ExportHash)
                        .Set(x => x.CsvVersion, meldung.CsvVersion);
                    break;
                case OssReturnStatus.Uebermittelt:
                    anfrage = anfrage
                        .Set(x => x.UebermitteltAm, meldung.UebermitteltAm)
                        .Set(x => x.UebermitteltVon, meldung.UebermitteltVon)
                        .Set(x => x.Uebermittlungsreferenz, meldung.Uebermittlungsreferenz);
                    break;
                case OssReturnStatus.Bezahlt:
                    anfrage = anfrage
                        .Set(x => x.BezahltAm, meldung.BezahltAm)
                        .Set(x => x.BezahltVon, meldung.BezahltVon)
                        .Set(x => x.ZahlungBetrag, meldung.ZahlungBetrag)
                        .Set(x => x.ZahlungDatum, meldung.ZahlungDatum)
                        .Set(x => x.Zahlungsreferenz, meldung.Zahlungsreferenz)
                        .Set(x => x.BankTransaktionId, meldung.BankTransaktionId);
                    break;
            }

            // The filter on company, Id, old status and hash decides whether any row is updated.
            var response = await anfrage.Update();
            var gespeichert = response.Models?.FirstOrDefault();
            // An updated row is returned; an empty response means no row matched the read state.
            if (gespeichert != null) return gespeichert;

            throw new OssMeldungKonfliktException(
                $"Die Meldung {meldung.Jahr}/Q{meldung.Quartal} steht in der Datenbank nicht mehr auf dem gelesenen " +
                $"Stand (Status {vorher}, Pruefsumme). Ein anderer Arbeitsplatz oder ein Neuaufbau hat sie inzwischen " +
                "geaendert; bitte neu laden.");
        }

        /// <summary>
        /// Ersetzt den Meldungsstand und seine Zeilen, sofern er in der Datenbank
        /// noch im gelesenen Status steht.
        /// </summary>
        public async Task<OssReturn> ErsetzeEntwurfAsync(
            OssReturn vorhanden,
            OssReturn neu,
            IReadOnlyList<OssReturnLine> zeilen)
        {
            if (vorhanden is null) throw new ArgumentNullException(nameof(vorhanden));
            if (neu is null) throw new ArgumentNullException(nameof(neu));

            // Prüft, ob der vorhandene Stand ersetzt werden darf.
            string vorher = OssMeldungsEntwurf.PruefeErsetzbar(vorhanden, neu);

            // Only the new state is validated for storage, and only after the replace check.
            OssMeldungSpeicherPruefung.Pruefe(neu);

            await _db.EnsureSessionValidAsync();
            long id = vorhanden.Id;
            int firmaId = FirmaId;

            // The stored row is built from the old and the new header and then bound to the
            // connection's company.
            OssReturn gespeichert = OssMeldungsEntwurf.AlsGespeichert(vorhanden, neu);
            gespeichert.FirmaId = firmaId;
            // The status filter makes the replace conditional: if another client changed the
            // status, no row is updated.
            var antwort = await _db.Client
                .From<OssReturn>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.Id == id)
                .Where(x => x.Status == vorher)
                .Update(gespeichert);

            OssReturn abgehaengt = antwort.Models?.FirstOrDefault()
                ?? throw new OssMeldungKonfliktException(
                    $"Die Meldung {vorhanden.Jahr}/Q{vorhanden.Quartal} steht in der Datenbank nicht " +
                    $"mehr im Status {vorher}. Sie wurde nicht neu aufgebaut; bitte neu laden.");

            // The old lines are read after the header update and kept in memory for the restore
            // below.
            var alteZeilen = await GetZeilenAsync(id);
            try
            {
            // Old lines are deleted first and the new ones are inserted next, as separate
            // requests.
            await _db.Client.From<OssReturnLine>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.MeldungId == id)
                .Delete();

            // A null list is treated as empty and null entries are dropped, so a replace can leave
            // the header with no lines.
            List<OssReturnLine> ablage = (zeilen ?? Array.Empty<OssReturnLine>())
                .Where(z => z is not null)
                .ToList();
            if (ablage.Count > 0)
            {
                foreach (var zeile in ablage)
                {
                    // Every line is moved to this header and company, whatever it carried before.
                    zeile.FirmaId = firmaId;
                    zeile.MeldungId = id;
                }

                await _db.Client.From<OssReturnLine>().Insert(ablage);
            }
            }
            catch
            {
                // Den vorherigen Kopf und seine Zeilen wiederherstellen.
                try
                {
                    // Restore order: write back the old header object, delete any partly inserted
                    // lines, then insert the saved old lines again.
                    await _db.Client.From<OssReturn>()
                        .Where(x => x.FirmaId == firmaId)
                        .Where(x => x.Id == id)
                        .Update(vorhanden);
                    await _db.Client.From<OssReturnLine>()
                        .Where(x => x.FirmaId == firmaId)
                        .Where(x => x.MeldungId == id)
                        .Delete();
                    // With no saved old lines the header is restored without lines.
                    if (alteZeilen.Count > 0)
                        await _db.Client.From<OssReturnLine>().Insert(alteZeilen.ToList());
                }
                catch (Exception)
                {
                    // bewusst ignoriert – die ursprüngliche Ausnahme zeigt das eigentliche Problem
                }
                // Errors of the restore are ignored, and the original exception is rethrown.
                throw;
            }
            // Returns the header row from the update response, not the object built from both
            // states.
            return abgehaengt;
        }
    }
}
