/*
 * Reads and writes the company's documents (Belege) and their incoming payments in a
 * Supabase/PostgREST database, through the Client, FirmenModel and Session of one shared
 * DatabaseSupabase instance. Most queries filter on the current company id, and most are wrapped
 * in WithAutoRetryAsync so that a failed request is repeated. Bulk loads page with an id cursor
 * through ExportSeitenLader.LadeAlleAsync: each page asks for ids above the last one seen, 500 at
 * a time. Before a document is inserted or a draft is updated, BelegKontingentSperre.PruefeAsync
 * runs with ZaehleKontingentBelegeAsync as its counting callback. Document numbers are checked
 * against the company's Nummernkreise, and each saved, changed or deleted payment is also passed
 * to an optional ledger writer.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Dokumente;
using BribeRio.SharedModels.EnumExtensions;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Licensing;
using BribeRio.SharedModels.Services;
using BribeRio.SharedModels.Statistik;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;

namespace BribeRio.Database
{
    /// <summary>
    /// One instance serves both interfaces. The interface version of AddDokumentAsync is
    /// implemented explicitly further down, so a caller holding IDokumenteRepository gets the
    /// duplicate-search insert, while a caller holding the class gets the public overload that
    /// returns a ModeledResponse.
    /// </summary>
    public class DokumenteRepository : IDokumenteRepository, IVersandDokumentZugriff
    {
        /// <summary>
        /// Shared source of everything this class needs: Client builds every query, FirmenModel.Id
        /// supplies the company filter and stamps, Session supplies the user id on inserts,
        /// WithAutoRetryAsync wraps requests, and ZahlungsledgerSchreiber receives payment mirrors.
        /// </summary>
        private readonly DatabaseSupabase databaseSupabase;

        /// <summary>
        /// Spaltenliste für die Verkaufs-Historie („Letzte Verkäufe“): Kopf-Daten und Positionen,
        /// wie sie von <c>ProduktVerkaufsPositionen.AusBeleg</c> gelesen werden.
        /// </summary>
        internal const string LetzteVerkaeufeSpalten =
            "id,firma_id,Nr,Datum,DokumentTyp,DokumentStatus,Storniert,KundeId,KundeVorname,KundeNachname,"
            + "KorrekturRichtung,CorrectionMetadataJson,Positionen";

        /// <summary>
        /// Lädt für den Produkt-Export alle Verkaufs-Belege (Rechnung, Abschlag, Schluss)
        /// per seek-Pagination (<c>WHERE id &gt; letzte</c>, feste Seitengröße). Liefert daher ungelimitiert
        /// (unabhängig von PostgREST <c>max-rows</c>). Hinweise siehe <see cref="ExportSeitenLader"/>.
        /// </summary>
        public async Task<List<Dokument>> GetProduktExportVerkaeufeAsync()
        {
            // The company id is read once, before the paging starts, so every page and every retry
            // filters on the same value.
            int firmaId = databaseSupabase.FirmenModel.Id;
            // The retry wraps the whole LadeAlleAsync call, so a failure on any page reruns the
            // complete paged load and not just the page that failed.
            return await databaseSupabase.WithAutoRetryAsync(() =>
                ExportSeitenLader.LadeAlleAsync<Dokument>(async letzteId =>
                {
                    // Each page returns rows with an id above the cursor, sorted by id ascending.
                    // Range(0, 499) is inclusive on both ends, so a page holds at most 500 rows.
                    // The key selector d => d.ID tells the loader which id to pass as the next
                    // cursor. Only header columns and Positionen are fetched, and the type filter
                    // keeps the three invoice kinds.
                    var r = await databaseSupabase.Client.From<Dokument>()
                        .Select("id,firma_id,Nr,Datum,DokumentTyp,DokumentStatus,Storniert,KundeId,KundeVorname,KundeNachname,Positionen")
                        .Where(d => d.FirmaID == firmaId)
                        .Where(d => d.ID > letzteId)
                        .Filter(nameof(Dokument.DokumentTyp), Supabase.Postgrest.Constants.Operator.In, new List<object> { "Rechnung", "Abschlagsrechnung", "Schlussrechnung" })
                        .Order(d => d.ID, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(0, 499)
                        .Get();
                    return r.Models;
                }, d => d.ID));
        }

        /// <summary>
        /// Lädt die Kopfdaten aller Belege der Firma für den Kunden-Export per seek-Pagination.
        /// </summary>
        public async Task<List<Dokument>> GetKundenExportDokumenteAsync()
        {
            int firmaId = databaseSupabase.FirmenModel.Id;
            // KundenExportDokumenteLader gets only the page callback and no key selector. How it
            // moves its cursor is decided inside that loader.
            return await databaseSupabase.WithAutoRetryAsync(() =>
                KundenExportDokumenteLader.LadeAlleAsync(async letzteId =>
                {
                    // This column list has the amounts and correction fields but no Positionen,
                    // which keeps export pages small.
                    var r = await databaseSupabase.Client.From<Dokument>()
                        .Select("id,firma_id,KundeId,Nr,DokumentTyp,DokumentStatus,Datum,Netto,Brutto,Storniert,KorrekturRichtung,CorrectionMetadataJson")
                        .Where(d => d.FirmaID == firmaId)
                        .Where(d => d.ID > letzteId)
                        .Order(d => d.ID, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(0, 499)
                        .Get();
                    return r.Models;
                }));
        }

        public DokumenteRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task<ObservableCollection<Dokument>> GetDokumenteAsync()
        {
            // The company id comes through GetFirmaIdOrThrow here, before any request is built.
            // The pages below close over this local value.
            var firmaId = databaseSupabase.GetFirmaIdOrThrow();
            // Kein OFFSET-Paging, sondern seek-Pagination (<c>WHERE id &gt; letzte</c>, feste Seitengröße),
            // damit PostgREST `max-rows` keine Belege abschneidet.
            var alle = await databaseSupabase.WithAutoRetryAsync(() =>
                ExportSeitenLader.LadeAlleAsync(async letzteId =>
                {
                    // No Select is given, so every column of each document comes back, including
                    // Positionen.
                    var r = await databaseSupabase.Client.From<Dokument>()
                        .Where(x => x.FirmaID == firmaId)
                        .Where(x => x.ID > letzteId)
                        .Order(x => x.ID, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(0, 499)
                        .Get();
                    return r.Models;
                }, x => x.ID));

            // The paged list is copied into an ObservableCollection so the caller gets a bindable
            // collection.
            return new ObservableCollection<Dokument>(alle);
        }

        public async Task<ModeledResponse<Dokument>> AddDokumentAsync(Dokument dokument)
        {
            // The quota check runs once, before and outside the retry wrapper, so retrying the
            // insert does not repeat it. Its callback counts the used quota through
            // ZaehleKontingentBelegeAsync with the half-open period that PruefeAsync chooses.
            await BelegKontingentSperre.PruefeAsync(databaseSupabase.FirmenModel.Id, dokument,
                (von, bis) => ZaehleKontingentBelegeAsync(von, bis));

            // Use the WithAutoRetryAsync wrapper so a transient network blip doesn't surface
            // an exception to the user when the retry would actually have saved the insert.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // User, company and both timestamps are stamped inside the retried lambda, so
                // every attempt sets them again and DateTime.Now moves on between attempts. The
                // null-forgiving chain makes a missing Session or User fail as an exception
                // instead of being skipped.
                dokument.User_Id = Guid.Parse(databaseSupabase.Session!.User!.Id!);
                dokument.FirmaID = databaseSupabase.FirmenModel.Id;
                dokument.Aenderungsdatum = DateTime.Now;
                dokument.AngelegtAm = DateTime.Now;

                // The raw ModeledResponse is returned, so the caller reads the inserted row,
                // including its server-assigned id, from the response.
                return await databaseSupabase.Client.From<Dokument>().Insert(dokument);
            });
        }

        /// <summary>
        /// Zaehlt Belege der kontingentpflichtigen Typen in [von, bis). Entwuerfe (Nr 0)
        /// zaehlen nicht. Firmengrenze strikt.
        /// </summary>
        public async Task<int> ZaehleKontingentBelegeAsync(DateTime von, DateTime bis)
        {
            // The company filter comes from GetFirmaIdOrThrow. The quota types are cast to object
            // because the In filter takes a List<object>.
            int firmaId = databaseSupabase.GetFirmaIdOrThrow();
            var typen = BelegKontingent.Typwerte.Cast<object>().ToList();
            // Nur Belege mit vergebener Nr (> 0) verbrauchen Kontingent.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
                await databaseSupabase.Client.From<Dokument>()
                    .Select("id")
                    .Where(x => x.FirmaID == firmaId)
                    .Where(x => x.Datum >= von && x.Datum < bis)
                    .Filter(nameof(Dokument.DokumentTyp), Supabase.Postgrest.Constants.Operator.In, typen)
                    .Filter(nameof(Dokument.Nr), Supabase.Postgrest.Constants.Operator.GreaterThan, 0)
                    .Count(Supabase.Postgrest.Constants.CountType.Exact));
        }

        /// <summary>
        /// The update matches only on ID, with no company filter. The result is true only when the
        /// status is 200 and at least one row came back. A null ResponseMessage or null Models
        /// gives a null comparison, which is false.
        /// </summary>
        public async Task<bool> UpdateDokumentAsync(Dokument dokument)
        {
            // WithAutoRetryAsync for the update path — the update would otherwise
            // fail loud on a transient network blip.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // The change date is set inside the retry, so each attempt writes its own
                // timestamp.
                dokument.Aenderungsdatum = DateTime.Now;

                var response = await databaseSupabase.Client.From<Dokument>()
                .Where(x => x.ID == dokument.ID)
                .Update(dokument);

                return (response.ResponseMessage?.StatusCode == HttpStatusCode.OK && response.Models?.Count > 0);
            });
        }

        /// <summary>
        /// For stored documents (ID &gt; 0) the stored version is loaded first, and its calculation
        /// snapshot and tax snapshot JSON are handed to the two guards together with the new
        /// values. This happens before the update is sent, so whatever the guards do takes effect
        /// before anything is written. If no stored row is found, the guards receive null as the
        /// old value.
        /// </summary>
        public async Task<Dokument?> UpdateDokument1Async(Dokument dokument)
        {
            if (dokument != null && dokument.ID > 0)
            {
                // GetDokumentByIdAsync runs its own retry and filters on id only.
                var vorhandenes = await GetDokumentByIdAsync(dokument.ID);
                CalculationSnapshotImmutabilityGuard.EnsureUnchanged(vorhandenes?.CalculationSnapshot, dokument.CalculationSnapshot);
                BribeRio.SharedModels.Tax.DocumentTaxSnapshotImmutabilityGuard.EnsureUnchangedJson(
                    vorhandenes?.SteuerentscheidungSnapshotJson, dokument.SteuerentscheidungSnapshotJson);
            }

            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                dokument.Aenderungsdatum = DateTime.Now;

                var response = await databaseSupabase.Client.From<Dokument>()
                    .Where(x => x.ID == dokument.ID)
                    .Update(dokument);

                // Model is the first row the update returned, or null when no row matched.
                return response.Model;
            });
        }

        /// <summary>
        /// A non-positive id returns false at once, without any request.
        /// </summary>
        public async Task<bool> MarkiereStorniertAsync(int dokumentId, string dokumentStatus)
        {
            if (dokumentId <= 0)
            {
                return false;
            }

            // Set(...).Update() writes only the three named columns, unlike Update(dokument),
            // which sends the whole model. Because the company filter is there, an id from another
            // company matches no row and the method returns false.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                var response = await databaseSupabase.Client.From<Dokument>()
                .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, dokumentId)
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                .Set(x => x.Storniert, true)
                .Set(x => x.DokumentStatus, dokumentStatus)
                .Set(x => x.Aenderungsdatum, DateTime.Now)
                .Update();

                return response.Models?.Count > 0;
            });
        }

        /// <summary>
        /// Aktualisiert einen gespeicherten Belegentwurf. Getroffen wird nur die Zeile mit passender
        /// id, Firma, Belegart, Nr 0 und Status „Entwurf“; trifft keine zu, bleibt das Update wirkungslos
        /// und es wird <c>null</c> geliefert.
        /// </summary>
        public async Task<Dokument?> AktualisiereBelegentwurfAsync(Dokument dokument)
        {
            // A null document, an unsaved id (≤ 0) or a type for which BelegentwurfRegel gives no
            // Belegart returns null without a request.
            if (dokument == null || dokument.ID <= 0 ||
                BelegentwurfRegel.Belegart(dokument.DokumentTyp) == null)
                return null;

            // Updating a draft goes through the same quota check as inserting a document.
            await BelegKontingentSperre.PruefeAsync(databaseSupabase.FirmenModel.Id, dokument,
                (von, bis) => ZaehleKontingentBelegeAsync(von, bis));

            dokument.Aenderungsdatum = DateTime.Now;

            // The five filters make the update hit only a row that is still a draft of this
            // company with the same type. Once a draft has a number (for example Nr 17) or another
            // status, zero rows match, nothing changes, and the method returns null.
            var response = await databaseSupabase.Client.From<Dokument>()
                .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, dokument.ID)
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                .Filter(nameof(Dokument.Nr), Supabase.Postgrest.Constants.Operator.Equals, 0)
                .Filter(nameof(Dokument.DokumentTyp), Supabase.Postgrest.Constants.Operator.Equals, dokument.DokumentTyp)
                .Filter(nameof(Dokument.DokumentStatus), Supabase.Postgrest.Constants.Operator.Equals, "Entwurf")
                .Update(dokument);

            // Models null or empty both give null. Otherwise the first updated row is returned.
            return response.Models?.Count > 0 ? response.Models[0] : null;
        }

        /// <summary>
        /// Löscht einen Belegentwurf mit denselben Filtern wie <see cref="AktualisiereBelegentwurfAsync"/>.
        /// </summary>
        public async Task<bool> LoescheBelegentwurfAsync(int id, string dokumentTyp)
        {
            // The guard has the same rules as the draft update: non-positive id or unknown
            // Belegart returns false without a request.
            if (id <= 0 || BelegentwurfRegel.Belegart(dokumentTyp) == null)
                return false;

            // The delete result is not looked at. The lambda returns true only so that the generic
            // retry wrapper has a value.
            await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                await databaseSupabase.Client.From<Dokument>()
                    .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
                    .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Filter(nameof(Dokument.Nr), Supabase.Postgrest.Constants.Operator.Equals, 0)
                    .Filter(nameof(Dokument.DokumentTyp), Supabase.Postgrest.Constants.Operator.Equals, dokumentTyp)
                    .Filter(nameof(Dokument.DokumentStatus), Supabase.Postgrest.Constants.Operator.Equals, "Entwurf")
                    .Delete();
                return true;
            });

            // Success is decided by reading the row again: true when no row with this id exists
            // afterwards, which also covers an id that never existed. If the filters did not
            // match, for example because the row is no longer a draft, the row is still there and
            // the result is false.
            return await GetDokumentByIdAsync(id) == null;
        }

        /// <summary>
        /// The delete matches on ID only, and the method returns true whenever no exception
        /// escapes, whether or not a row was removed.
        /// </summary>
        public async Task<bool> DeleteDokumentAsync(Dokument dokument)
        {
            // WithAutoRetryAsync for delete: a transient transport blip would otherwise surface
            // as an opaque exception. Delete is idempotent (ID-based), safe to retry.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                await databaseSupabase.Client.From<Dokument>()
                .Where(x => x.ID == dokument.ID)
                .Delete();
                return true;
            });
        }

        /// <summary>
        /// The lookup is by id alone, without a company filter. Model is null when nothing matches.
        /// </summary>
        public async Task<Dokument?> GetDokumentByIdAsync(int id)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                var response = await databaseSupabase.Client.From<Dokument>()
                   .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
                   .Get();
                return response.Model;
            });
        }

        /// <summary>
        /// Nummernraum (Belegtypen und Startnummer) der Firma fuer eine Belegart. Ein Lesefehler
        /// wird ignoriert; dann gelten leere Nummernkreise — siehe <see cref="NummernkreisRegel"/>.
        /// </summary>
        private async Task<(IReadOnlyList<string> Belegarten, int? Startnummer)> NummernraumAsync(DokumentArt art)
        {
            // This starts as an empty list, so a failed read leaves an empty set of Nummernkreise
            // for NummernkreisRegel.
            IReadOnlyList<Nummernkreis> kreise = Array.Empty<Nummernkreis>();
            try
            {
                // Bewusst mit Obergrenze.
                var antwort = await databaseSupabase.Client.From<Nummernkreis>()
                    .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Limit(200)
                    .Get();
                // Models == null is treated the same as an empty result.
                kreise = antwort.Models ?? new List<Nummernkreis>();
            }
            catch (Exception)
            {
                // Ohne Nummernkreise weiter.
            }
            // Both the types that share the range and the optional start number come from the same
            // list of Nummernkreise.
            return (NummernkreisRegel.Belegtypen(kreise, art), NummernkreisRegel.Startnummer(kreise, art));
        }

        // Filtert auf einen oder mehrere Belegtypen eines Nummernraums.
        private static Supabase.Postgrest.Interfaces.IPostgrestTable<Dokument?> NurTypen(
            Supabase.Postgrest.Interfaces.IPostgrestTable<Dokument?> abfrage, IReadOnlyList<string> typen)
        {
            // A single type uses an equality filter. Any other count, including zero, goes to the
            // In filter with the list cast to objects.
            if (typen.Count == 1)
                return abfrage.Filter(nameof(Dokument.DokumentTyp), Supabase.Postgrest.Constants.Operator.Equals, typen[0]);
            return abfrage.Filter(nameof(Dokument.DokumentTyp), Supabase.Postgrest.Constants.Operator.In,
                typen.Cast<object>().ToList());
        }

        /// <summary>
        /// Finds the highest-numbered document in the whole number range that this DokumentArt
        /// belongs to, optionally below maxNrExklusiv, and lets LetzterOderStart choose between
        /// that row and the configured start number. Example: stored numbers 98, 99 and 105 with
        /// maxNrExklusiv = 100 give row 99.
        /// </summary>
        public async Task<Dokument?> GetLastDokumentNr(DokumentArt rechnung, int? maxNrExklusiv = null)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // The Nummernkreise are read inside the retried lambda, so each attempt reads them
                // again.
                var (typen, startnummer) = await NummernraumAsync(rechnung);
                var abfrage = NurTypen(
                    databaseSupabase.Client.From<Dokument>()
                        .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id),
                    typen);
                if (maxNrExklusiv.HasValue)
                {
                    // Obergrenze zur SQL-Schicht schieben: nur das Maximum unter der Grenze ist noetig.
                    abfrage = abfrage.Filter(nameof(Dokument.Nr),
                        Supabase.Postgrest.Constants.Operator.LessThan, maxNrExklusiv.Value);
                }
                // Sorting by Nr descending with Limit(1) returns only the single highest number.
                // If no row matches, FirstOrDefault gives null.
                var antwort = await abfrage.Order("Nr", Supabase.Postgrest.Constants.Ordering.Descending).Limit(1).Get();
                return NummernkreisRegel.LetzterOderStart(antwort.Models.FirstOrDefault(), startnummer,
                    rechnung, maxNrExklusiv);
            });
        }

        /// <summary>
        /// The range rules match GetLastDokumentNr, but no start number is used and only id and Nr
        /// are fetched. Example: no rows gives 0, and a highest Nr of -3 also gives Math.Max(0, -3)
        /// = 0.
        /// </summary>
        public async Task<int> GetHoechsteVergebeneNrAsync(DokumentArt dokumentArt)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                var (typen, _) = await NummernraumAsync(dokumentArt);
                var antwort = await NurTypen(
                        databaseSupabase.Client.From<Dokument>().Select("id,Nr")
                            .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id),
                        typen)
                    .Order("Nr", Supabase.Postgrest.Constants.Ordering.Descending).Limit(1).Get();
                // Nr=0 ist kein Beleg (Entwurfs-Platzhalter); ein negatives Ergebnis wird zu 0.
                return Math.Max(0, antwort.Models.FirstOrDefault()?.Nr ?? 0);
            });
        }

        /// <summary>
        /// Hoechste Nr einer EXAKTEN Belegart — anders als <see cref="GetHoechsteVergebeneNrAsync"/>,
        /// das den ganzen (ggf. gemeinsamen) Nummernraum betrachtet.
        /// </summary>
        public async Task<int> GetHoechsteNrExaktAsync(DokumentArt dokumentArt)
        {
            // GetDescription supplies the DokumentTyp string that is stored for this art, so only
            // that one type is searched.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                var antwort = await databaseSupabase.Client.From<Dokument>()
                    .Select("id,Nr")
                    .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Filter(nameof(Dokument.DokumentTyp), Supabase.Postgrest.Constants.Operator.Equals, dokumentArt.GetDescription())
                    .Order("Nr", Supabase.Postgrest.Constants.Ordering.Descending)
                    .Limit(1)
                    .Get();
                // Nr=0 ist kein Beleg (Entwurfs-Platzhalter); ein negatives Ergebnis wird zu 0.
                return Math.Max(0, antwort.Models.FirstOrDefault()?.Nr ?? 0);
            });
        }

        public async Task<bool> DokumentExistsAlready(DokumentArt rechnung, int dokumentNr)
        {
            // Non-positive numbers return false without a request, so a draft number is never
            // reported as taken.
            if (dokumentNr <= 0)
            {
                return false; // Nr=0 = Entwurfs-Platzhalter, keine echte Nummer
            }
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // When the company's Nummernkreise put several types in one range, a number used
                // by any of them counts as taken here.
                var (typen, _) = await NummernraumAsync(rechnung);
                var query = await NurTypen(
                        databaseSupabase.Client.From<Dokument>().Select("id")
                            .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id),
                        typen)
                    .Filter(nameof(Dokument.Nr), Supabase.Postgrest.Constants.Operator.Equals, dokumentNr)
                    .Limit(1)
                    .Get();
                return query.Models.Count > 0;
            });
        }

        /// <summary>
        /// Belegart-scharfe Pruefung: betrachtet nur die exakte Belegart, nicht den ganzen Nummernraum.
        /// </summary>
        public async Task<bool> DokumentExistsExaktAsync(DokumentArt dokumentArt, int dokumentNr)
        {
            // This method has no early return for Nr ≤ 0, so asking for Nr 0 finds stored drafts
            // of that type.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                var antwort = await databaseSupabase.Client.From<Dokument>()
                    .Select("id")
                    .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Filter(nameof(Dokument.DokumentTyp), Supabase.Postgrest.Constants.Operator.Equals, dokumentArt.GetDescription())
                    .Filter(nameof(Dokument.Nr), Supabase.Postgrest.Constants.Operator.Equals, dokumentNr)
                    .Limit(1)
                    .Get();
                return antwort.Models.Count > 0;
            });
        }

        /// <summary>
        /// Sucht nicht stornierte Belege desselben Kunden und Typs am selben Tag mit nahezu
        /// gleichem Bruttobetrag (Abweichung hoechstens 0,02), hoechstens fuenf.
        /// </summary>
        public async Task<List<Dokument>> FindSimilarDokumenteAsync(int kundeId, string dokumentTyp, DateTime dokumentDatum, decimal brutto, int excludeDokumentId = 0)
        {
            // Without a positive customer or a non-blank type, an empty list is returned without a
            // request.
            if (kundeId <= 0 || string.IsNullOrWhiteSpace(dokumentTyp))
            {
                return new List<Dokument>();
            }

            // Only the calendar day counts; the time of day of the input is dropped.
            var tag = dokumentDatum.Date;
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // On the server: this company, this customer, the trimmed type, not cancelled, the
                // 20 newest by id. Day, amount and exclusion are then checked in memory, so only
                // those 20 rows are looked at.
                var response = await databaseSupabase.Client.From<Dokument>()
                    .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Filter(nameof(Dokument.KundeId), Supabase.Postgrest.Constants.Operator.Equals, kundeId)
                    .Filter(nameof(Dokument.DokumentTyp), Supabase.Postgrest.Constants.Operator.Equals, dokumentTyp.Trim())
                    .Where(x => x.Storniert == false)
                    .Order("id", Supabase.Postgrest.Constants.Ordering.Descending)
                    .Limit(20)
                    .Get();

                // The exclusion applies only when excludeDokumentId is positive; the default 0
                // excludes nothing. Example: brutto 100.00 matches stored 99.98 and 100.02 but not
                // 100.03.
                return response.Models
                    .Where(d => !(excludeDokumentId > 0) || d.ID != excludeDokumentId)
                    .Where(d => d.Datum.Date == tag)
                    .Where(d => Math.Abs(d.Brutto - brutto) <= 0.02m)
                    .Take(5)
                    .ToList();
            });
        }

        public async Task<IEnumerable<Dokument>> GetDokumenteIdAndAendrungsdatumAsync()
        {
            // FirmenModel.Id is read directly here, not through GetFirmaIdOrThrow.
            var firmaId = databaseSupabase.FirmenModel.Id;
            // The explicit type argument IEnumerable<Dokument> lets the lambda return the loaded
            // list as that interface type. Each row has only id and Aenderungsdatum filled in.
            return await databaseSupabase.WithAutoRetryAsync<IEnumerable<Dokument>>(async () =>
            {
                var alle = await ExportSeitenLader.LadeAlleAsync(async letzteId =>
                {
                    var r = await databaseSupabase.Client.From<Dokument>()
                        .Select("id, Aenderungsdatum")
                        .Where(x => x.FirmaID == firmaId)
                        .Where(x => x.ID > letzteId)
                        .Order(x => x.ID, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(0, 499)
                        .Get();
                    return r.Models;
                }, x => x.ID);
                return alle;
            });
        }

        public async Task<IReadOnlyDictionary<int, DokumentKurzinfo>> GetDokumentKurzinfosByIdsAsync(IReadOnlyCollection<int> ids)
        {
            // A null input, an input of only non-positive ids, or an empty input gives an empty
            // map without a request.
            var map = new Dictionary<int, DokumentKurzinfo>();
            // Non-positive ids are dropped and duplicates removed, so each id is asked for only
            // once.
            var gesucht = (ids ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
            if (gesucht.Count == 0)
            {
                return map;
            }

            // Without a FirmenModel the filter uses company 0.
            var firmaId = databaseSupabase.FirmenModel?.Id ?? 0;
            // Ids go to the server in chunks of 200 for the In filter. Example: 450 ids become
            // three requests with 200, 200 and 50 ids. These requests are not wrapped in the
            // retry.
            foreach (var teil in gesucht.Chunk(200))
            {
                var response = await databaseSupabase.Client.From<Dokument>()
                    .Select("id, Nr, DokumentTyp, KundeId, Datum, DokumentStatus")
                    .Where(x => x.FirmaID == firmaId)
                    .Filter("id", Supabase.Postgrest.Constants.Operator.In, teil.Select(id => (object)id).ToList())
                    .Get();

                foreach (var d in response.Models)
                {
                    if (d != null && d.ID > 0)
                    {
                        // Null type and status become empty strings and a null KundeId becomes 0,
                        // so the summary never holds nulls. Ids that were not found are simply
                        // missing from the map.
                        map[d.ID] = new DokumentKurzinfo
                        {
                            Id = d.ID,
                            Nr = d.Nr,
                            DokumentTyp = d.DokumentTyp ?? "",
                            KundeId = d.KundeId.GetValueOrDefault(),
                            Datum = d.Datum,
                            DokumentStatus = d.DokumentStatus ?? ""
                        };
                    }
                }
            }
            return map;
        }

        public async Task<int> GetDokumentenCountAsync()
        {
            // Exact count of this company's rows, fetching ids only.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
                await databaseSupabase.Client.From<Dokument>()
                    .Select("id")
                    .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Count(Supabase.Postgrest.Constants.CountType.Exact));
        }

        public async Task<List<Dokument>> GetPagedDokumentenAsync(int page, int pageSize)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Pages are 1-based. A page below 1 is treated as page 1.
                if (page < 1)
                {
                    page = 1;
                }
                // Both Range bounds are inclusive. Example: page 3 with pageSize 20 gives rows 40
                // to 59.
                int von = (page - 1) * pageSize;
                int bis = von + pageSize - 1;

                // Only the list columns are fetched, and rows are sorted by Nr descending before
                // the range is applied on the server.
                var response = await databaseSupabase.Client.From<Dokument>()
                    .Select("id,Nr,Datum,AngelegtAm,Versandkosten,Rabatt,Netto,Ust,Brutto,Titel")
                    .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Range(von, bis)
                    .Order("Nr", Supabase.Postgrest.Constants.Ordering.Descending)
                    .Get();
                return response.Models;
            });
        }

        public async Task<List<Dokument>> GetDokumenteByDatumRangeAsync(DateTime von, DateTime bis)
        {
            // The date range is inclusive at both ends (<= bis), unlike the half-open ranges used
            // elsewhere in this class.
            var firmaId = databaseSupabase.GetFirmaIdOrThrow();
            return await databaseSupabase.WithAutoRetryAsync(() =>
                ExportSeitenLader.LadeAlleAsync(async letzteId =>
                {
                    var r = await databaseSupabase.Client.From<Dokument>()
                        .Where(x => x.FirmaID == firmaId)
                        .Where(x => x.Datum >= von && x.Datum <= bis)
                        .Where(x => x.ID > letzteId)
                        .Order(x => x.ID, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(0, 499)
                        .Get();
                    return r.Models;
                }, x => x.ID));
        }

        public async Task<List<Dokument>> GetDokumenteBezahltImZeitraumAsync(DateTime von, DateTime bis)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Unlike the id cursor elsewhere, this loop pages by offset over rows sorted by id
                // descending, and the whole loop sits inside one retry.
                var alle = new List<Dokument>();
                const int Seite = 500;
                var ab = 0;
                while (true)
                {
                    // Only paid documents whose payment date lies inclusively between von and bis
                    // are loaded.
                    var response = await databaseSupabase.Client.From<Dokument>()
                        .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                        .Where(x => x.Bezahlt == true)
                        .Where(x => x.ZahlungseingangDatum >= von && x.ZahlungseingangDatum <= bis)
                        .Order(x => x.ID, Supabase.Postgrest.Constants.Ordering.Descending)
                        .Range(ab, ab + Seite - 1)
                        .Get();

                    var anzahl = response.Models.Count;
                    // The loop stops only on an empty page, and the offset grows by the rows
                    // actually received. Example: 1,200 rows give the ranges 0–499, 500–999,
                    // 1000–1499 (200 rows) and then 1200–1699, which is empty.
                    if (anzahl == 0)
                    {
                        break;
                    }
                    alle.AddRange(response.Models);
                    ab += anzahl;
                }
                return alle;
            });
        }

        /// <summary>
        /// The method is not async and returns the retry task directly, so the company id is read
        /// right when it is called.
        /// </summary>
        public Task<List<Dokument>> GetDokumenteByKundeIdAsync(int kundeId)
        {
            var firmaId = databaseSupabase.GetFirmaIdOrThrow();
            return databaseSupabase.WithAutoRetryAsync(() =>
                ExportSeitenLader.LadeAlleAsync(async letzteId =>
                {
                    var r = await databaseSupabase.Client.From<Dokument>()
                        .Where(x => x.FirmaID == firmaId)
                        .Where(x => x.KundeId == kundeId)
                        .Where(x => x.ID > letzteId)
                        .Order(x => x.ID, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(0, 499)
                        .Get();
                    return r.Models;
                }, x => x.ID));
        }

        /// <summary>
        /// Belege der Firma, die eine Position mit der Produkt-Id oder (ohne Beachtung der
        /// Gross-/Kleinschreibung) der Artikelnummer enthalten, nach Datum sortiert.
        /// </summary>
        public async Task<List<Dokument>> GetDokumenteByProduktAsync(int produktId, string artikelNr)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // The company id is read inside the retry. All of the company's documents with
                // full positions are loaded, and the product match is done in memory.
                var firmaId = databaseSupabase.FirmenModel.Id;
                var alle = await ExportSeitenLader.LadeAlleAsync(async letzteId =>
                {
                    var r = await databaseSupabase.Client.From<Dokument>()
                        .Where(x => x.FirmaID == firmaId)
                        .Where(x => x.ID > letzteId)
                        .Order(x => x.ID, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(0, 499)
                        .Get();
                    return r.Models;
                }, x => x.ID);

                // A position matches on product id when produktId > 0, or on the trimmed article
                // number compared without regard to case when artikelNr is not blank. Documents
                // without positions are left out, and the rest are sorted by date ascending.
                return alle
                    .Where(d => d.Positionen != null && d.Positionen.Any(p =>
                        (produktId > 0 && p.ProduktID == produktId)
                        || (!string.IsNullOrWhiteSpace(artikelNr)
                            && string.Equals(p.ArtikelNr?.Trim(), artikelNr.Trim(), StringComparison.OrdinalIgnoreCase))))
                    .OrderBy(d => d.Datum)
                    .ToList();
            });
        }

        /// <summary>
        /// Rechnung nach Nr; findet sich keine nach Belegtyp, wird ersatzweise nach dem Titel „Rechnung“ gesucht.
        /// </summary>
        public async Task<Dokument?> GetRechnungByNrAsync(int v)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // The first query matches the stored type string for Rechnung. The Titel query
                // runs only when that one found nothing, and both are limited to one row with this
                // company and number.
                var typ = DokumentArt.Rechnung.GetDescription();
                var response = await databaseSupabase.Client.From<Dokument>()
                    .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Filter(nameof(Dokument.Nr), Supabase.Postgrest.Constants.Operator.Equals, v)
                    .Filter(nameof(Dokument.DokumentTyp), Supabase.Postgrest.Constants.Operator.Equals, typ)
                    .Limit(1)
                    .Get();
                if (response.Models.Count > 0)
                {
                    return response.Models.FirstOrDefault();
                }

                var nachTitel = await databaseSupabase.Client.From<Dokument>()
                    .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Filter(nameof(Dokument.Nr), Supabase.Postgrest.Constants.Operator.Equals, v)
                    .Filter(nameof(Dokument.Titel), Supabase.Postgrest.Constants.Operator.Equals, "Rechnung")
                    .Limit(1)
                    .Get();
                return nachTitel.Models.FirstOrDefault();
            });
        }

        /// <summary>
        /// Rechnung zu einer Bestellung, gesucht ueber die Bestell-Id und/oder die Bestellnummer;
        /// die Auswahl unter den Kandidaten trifft <see cref="RechnungZurBestellung"/>.
        /// </summary>
        public async Task<Dokument?> GetRechnungZuBestellungAsync(int ebayBestellungId, string bestellNr)
        {
            // A null order number becomes empty. Without a positive id and without a number, there
            // is nothing to search for and null is returned.
            var nummer = (bestellNr ?? "").Trim();
            if (ebayBestellungId <= 0 && nummer.Length == 0)
            {
                return null;
            }

            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Both searches add to one list, so a document that matches both id and number
                // appears twice. RechnungZurBestellung.Waehle gets the raw list together with the
                // id and the number.
                var kandidaten = new List<Dokument>();
                if (ebayBestellungId > 0)
                {
                    var nachId = await databaseSupabase.Client.From<Dokument>()
                        .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                        .Filter("EbayOrderID", Supabase.Postgrest.Constants.Operator.Equals, ebayBestellungId)
                        .Get();
                    kandidaten.AddRange(nachId.Models);
                }
                if (nummer.Length > 0)
                {
                    var nachNummer = await databaseSupabase.Client.From<Dokument>()
                        .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                        .Filter("OrderNumber", Supabase.Postgrest.Constants.Operator.Equals, nummer)
                        .Get();
                    kandidaten.AddRange(nachNummer.Models);
                }
                return RechnungZurBestellung.Waehle(kandidaten, ebayBestellungId, nummer);
            });
        }

        /// <summary>
        /// Zweistufige Speicherroutine mit serverseitiger Duplikat-Suche
        /// vor dem Insert — siehe <see cref="BelegInsertWiederholung"/>.
        /// </summary>
        async Task<Dokument?> IDokumenteRepository.AddDokumentAsync(Dokument dokument)
        {
            // Here the timestamps and the quota check come once, before the retry, so repeated
            // attempts keep the same creation and change times.
            dokument.Aenderungsdatum = DateTime.Now;
            dokument.AngelegtAm = DateTime.Now;
            await BelegKontingentSperre.PruefeAsync(databaseSupabase.FirmenModel.Id, dokument,
                (von, bis) => ZaehleKontingentBelegeAsync(von, bis));

            // MitVorabSuche combines an insert delegate and a search delegate into one function,
            // and WithAutoRetryAsync runs that function below. User and company are set inside the
            // insert delegate.
            var ausfuehreInsert = BelegInsertWiederholung.MitVorabSuche(
                async () =>
                {
                    dokument.User_Id = Guid.Parse(databaseSupabase.Session!.User!.Id!);
                    dokument.FirmaID = databaseSupabase.FirmenModel.Id;

                    var response = await databaseSupabase.Client.From<Dokument>().Insert(dokument);
                    // Model is the inserted row as the server returned it.
                    return response.Model;
                },
                async () =>
                {
                    // Such-Fingerprint: Firma, Belegtyp und Nr.
                    var vorhandene = await databaseSupabase.Client.From<Dokument>()
                        .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals,
                                dokument.FirmaID)
                        .Filter(nameof(Dokument.DokumentTyp), Supabase.Postgrest.Constants.Operator.Equals,
                                dokument.DokumentTyp)
                        .Filter(nameof(Dokument.Nr), Supabase.Postgrest.Constants.Operator.Equals,
                                dokument.Nr)
                        .Get();
                    // Unter mehreren Kandidaten waehlt FindeEigenenBeleg den eigenen.
                    return BelegInsertWiederholung.FindeEigenenBeleg(
                        dokument, vorhandene.Models);
                });

            return await databaseSupabase.WithAutoRetryAsync(ausfuehreInsert);
        }

        /// <summary>
        /// Exakte Nr-Suche innerhalb einer Firma.
        /// </summary>
        public async Task<Dokument?> FindByNrAsync(int firma_id, int nr)
        {
            // The search matches on company and number only, with no type. With several types
            // numbered alike, whichever matching row the server returns first is given back.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
            var response = await databaseSupabase.Client.From<Dokument>()
                .Where(x => x.FirmaID == firma_id && x.Nr == nr)
                .Limit(1)
                .Get();

            return response.Models.FirstOrDefault();
        });
        }

        public async Task<Dokument?> FindByIdAsync(int firma_id, int id)
        {
            // The company is part of the filter, so an id that belongs to another company gives
            // null.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
            var response = await databaseSupabase.Client.From<Dokument>()
                .Where(x => x.FirmaID == firma_id && x.ID == id)
                .Limit(1)
                .Get();

            return response.Models.FirstOrDefault();
        });
        }

        /// <summary>
        /// Suche nach <c>(FirmaID, ExterneRechnungsNr)</c> — <b>niemals</b> nur nach der externen Nr.
        /// Gleiche Nr in einer anderen Firma ist daher kein Treffer. Eine leere Nr liefert <c>null</c>.
        /// </summary>
        public async Task<Dokument?> FindByExterneRechnungsNrAsync(int firma_id, string externeRechnungsNr)
        {
            // The number is trimmed before both the empty check and the query, so a stored value
            // with spaces around it would not match.
            externeRechnungsNr = externeRechnungsNr?.Trim() ?? "";
            if (externeRechnungsNr.Length == 0)
            {
                return null;
            }
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
            var response = await databaseSupabase.Client.From<Dokument>()
                .Where(x => x.FirmaID == firma_id && x.ExterneRechnungsNr == externeRechnungsNr)
                .Limit(1)
                .Get();

            return response.Models.FirstOrDefault();
        });
        }

        public async Task UpdateEmailAbgeschicktAsync(int iD, bool status)
        {
            // Post-mail flag write — WithAutoRetryAsync so a transport blip after a
            // successful send still records the "email sent" state on retry.
            await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Only EmailAbgeschickt is written, limited to this company. The result is not
                // checked, so an id that matches nothing gives no error.
                await databaseSupabase.Client.From<Dokument>()
                .Where(x => x.ID == iD && x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Set(x => x.EmailAbgeschickt, status)
                .Update();
            });
        }

        public async Task<System.Collections.Generic.List<ProductPriceHistoryPointDto>> GetLetzteVerkaeufeFuerProduktAsync(int produktId, string artikelNr, System.DateTime von, System.DateTime bis, int max)
        {
            var ergebnis = new System.Collections.Generic.List<ProductPriceHistoryPointDto>();
            // A null article number stays null, and a blank one counts as missing.
            var nr = artikelNr?.Trim();
            if (produktId <= 0 && string.IsNullOrWhiteSpace(nr)) { return ergebnis; }
            // A non-positive max becomes 12.
            if (max <= 0) { max = 12; }
            // Without a company, or with a non-positive company id, the result is empty and no
            // request is made.
            var firmaId = databaseSupabase.FirmenModel?.Id ?? 0;
            if (firmaId <= 0) { return ergebnis; }

            // Whole days are included: for bis = 31 Jan 15:00 the upper bound is before 1 Feb
            // 00:00, so every sale on 31 Jan is included.
            var vonTag = von.Date;
            var nachBis = bis.Date.AddDays(1);
            var typen = ProduktVerkaufsPositionen.Belegtypen.Cast<object>().ToList();

            // Seitenweise (je 100 Belege, neueste zuerst), bis max Treffer erreicht sind
            // oder eine Seite kuerzer als die Seitengroesse ist.
            const int Seite = 100;
            var ab = 0;
            while (true)
            {
                // Each page of 100 has its own retry. Sorting by date and then id, both
                // descending, gives the offset paging a fixed order even when several documents
                // share a date.
                var batch = await databaseSupabase.WithAutoRetryAsync(async () =>
                    (await databaseSupabase.Client.From<Dokument>()
                    .Select(LetzteVerkaeufeSpalten)
                    .Where(x => x.FirmaID == firmaId)
                    .Where(x => x.Datum >= vonTag)
                    .Where(x => x.Datum < nachBis)
                    .Filter(nameof(Dokument.DokumentTyp), Supabase.Postgrest.Constants.Operator.In, typen)
                    .Order("Datum", Supabase.Postgrest.Constants.Ordering.Descending)
                    .Order("id", Supabase.Postgrest.Constants.Ordering.Descending)
                    .Range(ab, ab + Seite - 1)
                    .Get())
                    .Models ?? new System.Collections.Generic.List<Dokument>());

                foreach (var d in batch)
                {
                    // One document can yield several points, so the count can pass max within a
                    // single document. Take trims it: with max 12, 10 points from page one and 3
                    // from the next document give 13, of which the first 12 are returned.
                    ergebnis.AddRange(ProduktVerkaufsPositionen.AusBeleg(d, produktId, nr));
                    if (ergebnis.Count >= max)
                    {
                        return ergebnis.Take(max).ToList();
                    }
                }

                // A short page means there is no more data. A full page moves the offset on by the
                // page size.
                if (batch.Count < Seite) { break; }
                ab += Seite;
            }
            return ergebnis;
        }

        /// <summary>
        /// Liefert die gespeicherten Positionen eines Belegs der eigenen Firma; eine leere Liste,
        /// wenn der Beleg nicht gefunden wird oder keine Positionen hat.
        /// </summary>
        public async Task<System.Collections.Generic.List<DokumentPositionSnapshot>?> GetDokumentPositionenByDokumentIdAsync(int id)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Nur die Positionen-Spalte, eingegrenzt auf id und Firma.
                var res = await databaseSupabase.Client.From<Dokument>()
                    .Select("Positionen")
                    .Where(x => x.ID == id && x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Limit(1)
                    .Get();
                // Zero rows and a row without Positionen both give a new empty list, so the result
                // is never null even though the return type allows it.
                return res.Models.Count > 0
                    ? (res.Models.FirstOrDefault()?.Positionen ?? new System.Collections.Generic.List<DokumentPositionSnapshot>())
                    : new System.Collections.Generic.List<DokumentPositionSnapshot>();
            });
        }

    #region ZAHLUNGSEINGANG INVOICE INCOME
    /// <summary>
    /// Save a payment transaction for a document.
    /// </summary>
    public async Task<ZahlungseingangModel?> AddDokumentZahlungseingangAsync(ZahlungseingangModel zahlung)
        {
            // The company and the current user are stamped inside the retry before the insert. The
            // missing-session behaviour is the same as for documents.
            var gespeichert = await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                zahlung.FirmaId = databaseSupabase.FirmenModel.Id;
                zahlung.UserId = Guid.Parse(databaseSupabase.Session!.User!.Id!);

                var result = await databaseSupabase.Client
                    .From<ZahlungseingangModel>()
                    .Insert(zahlung);

                return result.Model;
            });

            // Zahlungsledger-Spiegel: jede gespeicherte Zahlung wird, sofern ein
            // Schreiber vorhanden ist, im Zahlungsledger eingetragen.
            var ledger = databaseSupabase.ZahlungsledgerSchreiber;
            // The ledger is mirrored after the retry has finished and only for a row that was
            // really saved. It is not inside the retry, so a failed mirror does not repeat the
            // insert.
            if (ledger != null && gespeichert != null)
                await ledger.SpiegleAnlageAsync(gespeichert);

            return gespeichert;
    }

    /// <summary>
    /// Updates a payment transaction.
    /// </summary>
    public async Task<ZahlungseingangModel?> UpdateDokumentZahlungseingangAsync(ZahlungseingangModel zahlung)
        {
            // The update matches the payment id only.
            var gespeichert = await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                var result = await databaseSupabase.Client
                    .From<ZahlungseingangModel>()
                    .Where(x => x.Id == zahlung.Id)
                    .Update(zahlung);

                return result.Model;
            });

            // Zahlungsledger-Spiegel: Aenderung eintragen.
            var ledger = databaseSupabase.ZahlungsledgerSchreiber;
            // When the server returns no row, the ledger still gets the input model, so it sees
            // the change that was asked for.
            if (ledger != null)
                await ledger.SpiegleAenderungAsync(gespeichert ?? zahlung);

            return gespeichert;
    }

    /// <summary>
    /// Deleting a single payment transaction row.
    /// </summary>
    public async Task DeleteDokumentZahlungseingangAsync(int id)
        {
            // The delete matches the id only and returns no result.
            await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                await databaseSupabase.Client
                    .From<ZahlungseingangModel>()
                    .Where(x => x.Id == id)
                    .Delete();
            });

            // Zahlungsledger-Spiegel: Loeschung eintragen.
            var ledger = databaseSupabase.ZahlungsledgerSchreiber;
            // The ledger receives the deletion by id even when no row was removed.
            if (ledger != null)
                await ledger.SpiegleLoeschungAsync(id);
    }

    /// <summary>
    /// Loading all individual payment transactions linked to a specific document.
    /// </summary>
    public async Task<ObservableCollection<ZahlungseingangModel>> GetDokumentZahlungseingaengeByDokumentIdAsync(int dokumentId)
        {
            // All payments of the document are loaded with the id cursor and then sorted in memory
            // by payment date, with the id breaking ties.
            var firmaId = databaseSupabase.GetFirmaIdOrThrow();
            var batch = await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                return await ExportSeitenLader.LadeAlleAsync(async letzteId =>
                {
                    var result = await databaseSupabase.Client
                        .From<ZahlungseingangModel>()
                        .Where(x => x.FirmaId == firmaId)
                        .Where(x => x.DokumentId == dokumentId)
                        .Where(x => x.Id > letzteId)
                        .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(0, 499)
                        .Get();
                    return result.Models;
                }, x => x.Id);
            });

            var sorted = batch
                .OrderBy(x => x.Zahlungsdatum)
                .ThenBy(x => x.Id);

            return new ObservableCollection<ZahlungseingangModel>(sorted);
    }

    /// <summary>
    /// All payments of a customer's documents, newest first.
    /// </summary>
    public async Task<List<ZahlungseingangModel>> GetZahlungseingaengeByKundeIdAsync(int kundeId)
    {
        // The customer's documents are loaded first. Without any, the payment table is not read at
        // all.
        var firmaId = databaseSupabase.GetFirmaIdOrThrow();
        var dokumente = await GetDokumenteByKundeIdAsync(kundeId);
        var docIds = dokumente.Select(d => d.ID).ToHashSet();
        if (docIds.Count == 0)
        {
            return new List<ZahlungseingangModel>();
        }

        // All of the company's payments are loaded and filtered in memory by the customer's
        // document ids. Payments without a DokumentId are left out, and the rest are sorted newest
        // first, id descending on ties.
        var alle = await databaseSupabase.WithAutoRetryAsync(() =>
            ExportSeitenLader.LadeAlleAsync(async letzteId =>
            {
                var result = await databaseSupabase.Client
                    .From<ZahlungseingangModel>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Id > letzteId)
                    .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                    .Range(0, 499)
                    .Get();
                return result.Models;
            }, x => x.Id));

        return alle
            .Where(z => z.DokumentId.HasValue && docIds.Contains(z.DokumentId.Value))
            .OrderByDescending(z => z.Zahlungsdatum)
            .ThenByDescending(z => z.Id)
            .ToList();
    }

    /// <summary>
    /// Zahlung der eigenen Firma zu einem externen Referenzschluessel; <c>null</c> bei leerem Schluessel
    /// oder ohne Treffer.
    /// </summary>
    public async Task<ZahlungseingangModel?> GetZahlungseingangByExternalReferenceKeyAsync(string externalReferenceKey)
    {
        if (string.IsNullOrWhiteSpace(externalReferenceKey))
        {
            return null;
        }

        return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                var firmaId = databaseSupabase.FirmenModel.Id;
                var response = await databaseSupabase.Client
                    .From<ZahlungseingangModel>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.ExternalReferenceKey == externalReferenceKey)
                    .Limit(1)
                    .Get();

                return response.Models?.FirstOrDefault();
            });
    }

    /// <summary>
    /// Einzahlungen, die ueber den Verwendungszweck einer realen Bankzeile zugeordnet wurden
    /// (Match-Schluessel <c>BANK_TX:&lt;transaktionId&gt;</c> oder
    /// <c>BANK_TX:&lt;transaktionId&gt;:&lt;Dokument-Id&gt;</c> bei Sammelueberweisungen).
    /// </summary>
    public async Task<IReadOnlyList<ZahlungseingangModel>> GetZahlungseingaengeZuBankUmsatzAsync(int bankTransaktionId)
    {
        // The exact key and the prefix for collective transfers (key plus colon) are built once.
        // The exact check below depends on the colon.
        var schluessel = BankAbgleichZahlungsRegel.Referenzschluessel(bankTransaktionId);
        var sammel = schluessel + ":";
        var firmaId = databaseSupabase.GetFirmaIdOrThrow();
        // The Like filter with * works as a prefix match in PostgREST. ContinueWith reads
        // t.Result, so a failed request surfaces as an AggregateException inside the retry
        // wrapper.
        var treffer = await databaseSupabase.WithAutoRetryAsync(() => ExportSeitenLader.LadeAlleAsync(letzteId =>
            databaseSupabase.Client.From<ZahlungseingangModel>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("external_reference_key",
                    Supabase.Postgrest.Constants.Operator.Like, schluessel + "*")
                .Where(x => x.Id > letzteId)
                .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                .Range(0, 499)
                .Get()
                .ContinueWith(t => t.Result.Models), x => x.Id));

        // Der Serverfilter ist nur Vorselektion; der Schluessel wird hier exakt geprueft —
        // ein Sammelschluessel `…:1` darf niemals die Zeilen `…:10`, `…:12` mittreffen.
        return treffer
            .Where(z => string.Equals(z.ExternalReferenceKey, schluessel, StringComparison.Ordinal)
                || (z.ExternalReferenceKey ?? string.Empty).StartsWith(sammel, StringComparison.Ordinal))
            .OrderBy(z => z.Id)
            .ToList();
    }

    /// <summary>
    /// Sum of settled amounts per document for a batch of document IDs.
    /// </summary>
    public async Task<Dictionary<int, decimal>> GetZahlungseingaengeSummenAsync(System.Collections.Generic.List<int> dokumentIds)
        {
            // A null or empty list returns an empty dictionary. Documents without payments are
            // missing from the result rather than mapped to 0.
            var firmaId = databaseSupabase.GetFirmaIdOrThrow();
            var result = new Dictionary<int, decimal>();
            if (dokumentIds == null || dokumentIds.Count == 0)
                return result;

            // Session einmal vor der Schleife pruefen.
            await databaseSupabase.EnsureSessionValidAsync(false);

            // Document ids go in batches of 100 for the In filter, each batch paged with the id
            // cursor. These loads are not wrapped in WithAutoRetryAsync.
            const int batchSize = 100;
            for (var i = 0; i < dokumentIds.Count; i += batchSize)
            {
                var batch = dokumentIds.Skip(i).Take(batchSize).ToList();
                var rows = await ExportSeitenLader.LadeAlleAsync(letzteId =>
                    databaseSupabase.Client.From<ZahlungseingangModel>()
                        .Where(x => x.FirmaId == firmaId)
                        .Filter("dokument_id",
                            Supabase.Postgrest.Constants.Operator.In, batch)
                        .Where(x => x.Id > letzteId)
                        .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(0, 499)
                        .Get()
                        .ContinueWith(t => t.Result.Models), x => x.Id);

                // Grouping by DokumentId sums Betrag per document. A document id that turns up in
                // two batches has the same sum written again.
                foreach (var grp in rows.GroupBy(z => z.DokumentId))
                {
                    if (grp.Key.HasValue)
                        result[grp.Key.Value] = grp.Sum(z => z.Betrag);
                }
            }

            return result;
        }

        /// <summary>
        /// Teilt die Zahlungen je Dokument in Eingaenge und Ausgaenge auf; Zahlungen der Art
        /// „Rechnungskorrektur“ zaehlen mit umgekehrtem Vorzeichen als Ausgang.
        /// </summary>
        public async Task<Dictionary<int, ZahlungseingangAufteilung>> GetZahlungseingaengeAufteilungAsync(System.Collections.Generic.List<int> dokumentIds)
        {
            // Same batching and session check as the sums, but each document's amount is split
            // into two parts.
            var firmaId = databaseSupabase.GetFirmaIdOrThrow();
            var result = new Dictionary<int, ZahlungseingangAufteilung>();
            if (dokumentIds == null || dokumentIds.Count == 0)
                return result;

            // Session einmal vor der Schleife pruefen.
            await databaseSupabase.EnsureSessionValidAsync(false);

            const int batchSize = 100;
            for (var i = 0; i < dokumentIds.Count; i += batchSize)
            {
                var batch = dokumentIds.Skip(i).Take(batchSize).ToList();
                var rows = await ExportSeitenLader.LadeAlleAsync(letzteId =>
                    databaseSupabase.Client.From<ZahlungseingangModel>()
                        .Where(x => x.FirmaId == firmaId)
                        .Filter("dokument_id",
                            Supabase.Postgrest.Constants.Operator.In, batch)
                        .Where(x => x.Id > letzteId)
                        .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(0, 499)
                        .Get()
                        .ContinueWith(t => t.Result.Models), x => x.Id);

                foreach (var grp in rows.GroupBy(z => z.DokumentId))
                {
                    if (!grp.Key.HasValue) continue;
                    decimal eingang = 0m, ausgang = 0m;
                    foreach (var z in grp)
                    {
                        // Payments of the kind Rechnungskorrektur (any case) are added to ausgang
                        // with the sign flipped. Everything else goes to eingang. Example: 100 by
                        // transfer and -30 as Rechnungskorrektur give eingang 100 and ausgang 30.
                        if (string.Equals(z.Zahlungsart, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase))
                            ausgang += -z.Betrag;
                        else
                            eingang += z.Betrag;
                    }
                    result[grp.Key.Value] = new ZahlungseingangAufteilung(eingang, ausgang);
                }
            }

            return result;
        }

        /// <summary>
        /// Alle Zahlungen zu Belegen des gegebenen Typs mit Zahlungsdatum in [von, bisExklusiv),
        /// nach Datum und Id sortiert.
        /// </summary>
        public async Task<System.Collections.Generic.List<ZahlungseingangModel>> GetZahlungseingaengeZuBelegartImZeitraumAsync(string dokumentTyp, System.DateTime von, System.DateTime bisExklusiv)
        {
            // A blank type returns an empty list. The trimmed type is first used to load the ids
            // of all this company's documents of that type.
            if (string.IsNullOrWhiteSpace(dokumentTyp)) return new System.Collections.Generic.List<ZahlungseingangModel>();
            var firmaId = databaseSupabase.GetFirmaIdOrThrow();
            var typ = dokumentTyp.Trim();
            var docs = await databaseSupabase.WithAutoRetryAsync(() =>
                ExportSeitenLader.LadeAlleAsync(letzteId =>
                    databaseSupabase.Client.From<Dokument>()
                        .Select("id")
                        .Where(x => x.FirmaID == firmaId)
                        .Where(x => x.DokumentTyp == typ)
                        .Where(x => x.ID > letzteId)
                        .Order(x => x.ID, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(0, 499)
                        .Get()
                        .ContinueWith(t => t.Result.Models), x => x.ID));
            var ids = docs.Select(d => d.ID).ToHashSet();
            if (ids.Count == 0) return new System.Collections.Generic.List<ZahlungseingangModel>();

            // On the server, payments are loaded for a window two days wider on each side. The
            // exact half-open window is applied in memory below. Example: von = 1 Mar and
            // bisExklusiv = 1 Apr load from 27 Feb to before 3 Apr, then keep 1 Mar to before 1
            // Apr.
            var vonRand = von.AddDays(-2);
            var bisRand = bisExklusiv.AddDays(2);
            var alle = await databaseSupabase.WithAutoRetryAsync(() => ExportSeitenLader.LadeAlleAsync(letzteId =>
                databaseSupabase.Client.From<ZahlungseingangModel>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Zahlungsdatum >= vonRand)
                    .Where(x => x.Zahlungsdatum < bisRand)
                    .Where(x => x.Id > letzteId)
                    .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                    .Range(0, 499)
                    .Get()
                    .ContinueWith(t => t.Result.Models), x => x.Id));

            // Only payments linked to one of the loaded documents and inside [von, bisExklusiv)
            // are kept, sorted by date and then id.
            var ereignisse = alle
                .Where(z => z.DokumentId.HasValue && ids.Contains(z.DokumentId.Value)
                    && z.Zahlungsdatum >= von && z.Zahlungsdatum < bisExklusiv)
                .OrderBy(z => z.Zahlungsdatum).ThenBy(z => z.Id)
                .ToList();

            if (ereignisse.Count == 0) return new System.Collections.Generic.List<ZahlungseingangModel>();
            return ereignisse;
    }

    /// <summary>
    /// Alle Zahlungen je Dokument fuer die gegebenen Dokument-Ids (nur Ids &gt; 0),
    /// je Dokument nach Zahlungsdatum sortiert.
    /// </summary>
    public async Task<System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<ZahlungseingangModel>>> GetZahlungseingaengeZuDokumentenAsync(System.Collections.Generic.List<int> dokumentIds)
        {
            var firmaId = databaseSupabase.GetFirmaIdOrThrow();
            var result = new Dictionary<int, System.Collections.Generic.List<ZahlungseingangModel>>();
            if (dokumentIds == null || dokumentIds.Count == 0)
                return result;

            // Non-positive ids are dropped and duplicates removed before the batches of 100 are
            // built.
            var ids = dokumentIds.Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0)
                return result;

            // The session is checked once before the batch loop. The loads inside it are not
            // wrapped in WithAutoRetryAsync.
            await databaseSupabase.EnsureSessionValidAsync(false);

            const int batchSize = 100;
            for (var i = 0; i < ids.Count; i += batchSize)
            {
                var batch = ids.Skip(i).Take(batchSize).ToList();
                var rows = await ExportSeitenLader.LadeAlleAsync(letzteId =>
                    databaseSupabase.Client.From<ZahlungseingangModel>()
                        .Where(x => x.FirmaId == firmaId)
                        .Filter("dokument_id",
                            Supabase.Postgrest.Constants.Operator.In, batch)
                        .Where(x => x.Id > letzteId)
                        .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(0, 499)
                        .Get()
                        .ContinueWith(t => t.Result.Models), x => x.Id);

                foreach (var z in rows)
                {
                    // Payments without a DokumentId are skipped. A list is created the first time
                    // a document id appears.
                    if (z?.DokumentId == null) continue;
                    if (!result.TryGetValue(z.DokumentId.Value, out var liste))
                    {
                        liste = new System.Collections.Generic.List<ZahlungseingangModel>();
                        result[z.DokumentId.Value] = liste;
                    }
                    liste.Add(z);
                }
            }

            // List.Sort is not stable, so payments of one document with the same date can come
            // back in any order.
            foreach (var l in result.Values)
                l.Sort((a, b) => a.Zahlungsdatum.CompareTo(b.Zahlungsdatum));

            return result;
    }

    #endregion


        public Task UpdateTrackingNummerAsync(int dokumentId, string trackingNummer)
        {
            throw new NotImplementedException("Tracking write-back via Supabase noch nicht implementiert.");
        }

        public Task UpdateAuftragStatusAsync(int dokumentId, int neuerStatus)
        {
            throw new NotImplementedException("Status write-back via Supabase noch nicht implementiert.");
        }
    }
}
