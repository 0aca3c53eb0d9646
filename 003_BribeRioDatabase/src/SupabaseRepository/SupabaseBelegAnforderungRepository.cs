/*
 * Stores and advances per-firm document requests (BelegAnforderung rows) through Supabase
 * Postgrest, and looks up mails that may answer them. Every call that reaches the database first
 * validates the session, resolves the firm id and scopes each query by firma_id. State changes
 * (sent, reminder claimed or released, answered, done) run as conditional updates through
 * AendernAsync. The filter in each update doubles as a guard, so a row already in the target state
 * returns no rows and the call yields false. When IstMigrationFehlt recognises a missing table,
 * the reading calls and the draft cleanup return an empty or zero result, while writes throw
 * BelegAnforderungNichtEingerichtetException.
 */
using System.Globalization;
using Supabase.Postgrest.Constants;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Beleg;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>
    /// Beleg-Anfragen in Supabase: Entwurf sichern (<see cref="AnlegenAsync"/>), Versand
    /// verbuchen (<see cref="GesendetAsync"/>) und der Rückweg vom Abrufen
    /// (<see cref="BeantwortetAsync"/> / <see cref="ErledigtAsync"/>).
    /// </summary>
    public sealed class SupabaseBelegAnforderungRepository : IBelegAnforderungRepository
    {
        /// <summary>
        /// Chunk size for the In filters in AntwortenAsync and OffeneUmsaetzeAsync: 250 ids become
        /// three queries of 100, 100 and 50.
        /// </summary>
        private const int Block = 100;

        /// <summary>
        /// Source of the session check, the current firm id, the Postgrest client and the current
        /// user; never null after construction.
        /// </summary>
        private readonly DatabaseSupabase _db;

        /// <summary>
        /// Column list for MailZeile selects; emailFrom is quoted because Postgres folds unquoted
        /// identifiers to lower case and the column name is mixed case.
        /// </summary>
        private const string MailSpalten =
            "id,konto_id,\"emailFrom\",betreff,datum,in_reply_to,message_id,has_attachments,folder_role";

        public SupabaseBelegAnforderungRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Current user id, or null when there is no current BenutzerFirma, no user id, or
        /// Guid.Empty, so ErstelltVon and GesendetVon stay null instead of holding an empty Guid.
        /// </summary>
        private Guid? Benutzer => _db.CurrentBenutzerFirma?.User_Id is { } g && g != Guid.Empty ? g : null;

        /// <summary>
        /// Returns rows sent at or after ab, newest first; id descending breaks ties between equal
        /// timestamps. Eingerichtet = true lets callers tell an empty result apart from a missing
        /// table.
        /// </summary>
        public async Task<BelegAnforderungStand> GesendeteSeitAsync(DateTime ab, CancellationToken ct = default)
        {
            await _db.EnsureSessionValidAsync(ct: ct);
            int firma = _db.GetFirmaIdOrThrow();
            try
            {
                var resp = await _db.Client.From<BelegAnforderung>()
                    .Filter("firma_id", Operator.Equals, firma)
                    .Filter("gesendet_am", Operator.GreaterThanOrEqual, Zeit(ab))
                    .Order("gesendet_am", Ordering.Descending)
                    .Order("id", Ordering.Descending)
                    .Get(ct);
                return new BelegAnforderungStand { Eingerichtet = true, Zeilen = resp.Models.ToList() };
            }
            catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
            {
                return BelegAnforderungStand.NichtEingerichtet;
            }
        }

        /// <summary>
        /// Finds the newest row for a draft key, or null when the key is blank (no database call),
        /// nothing matches or the table is missing.
        /// </summary>
        public async Task<BelegAnforderung?> ZumEntwurfAsync(string entwurfSchluessel, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(entwurfSchluessel)) return null;
            await _db.EnsureSessionValidAsync(ct: ct);
            int firma = _db.GetFirmaIdOrThrow();
            try
            {
                var resp = await _db.Client.From<BelegAnforderung>()
                    .Filter("firma_id", Operator.Equals, firma)
                    .Filter("entwurf_schluessel", Operator.Equals, entwurfSchluessel.Trim())
                    .Order("id", Ordering.Descending)
                    .Limit(1)
                    .Get(ct);
                return resp.Models.FirstOrDefault();
            }
            catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a fresh record instead of inserting the caller's object, so the firm id always
        /// comes from the session. Null texts become "", a blank Sprache becomes "de" and both
        /// dates are cut to UTC midnight via Tag.
        /// </summary>
        public async Task<long> AnlegenAsync(BelegAnforderung neu, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(neu);
            await _db.EnsureSessionValidAsync(ct: ct);
            int firma = _db.GetFirmaIdOrThrow();
            var satz = new BelegAnforderung
            {
                FirmaId = firma,
                UmsatzId = neu.UmsatzId,
                EntwurfSchluessel = neu.EntwurfSchluessel ?? "",
                KontoId = neu.KontoId,
                Empfaenger = neu.Empfaenger ?? "",
                EmpfaengerName = neu.EmpfaengerName ?? "",
                LieferantId = neu.LieferantId,
                Betreff = neu.Betreff ?? "",
                Sprache = string.IsNullOrWhiteSpace(neu.Sprache) ? "de" : neu.Sprache,
                ZahlungDatum = Tag(neu.ZahlungDatum),
                ZahlungBetrag = neu.ZahlungBetrag,
                ZahlungZweck = neu.ZahlungZweck ?? "",
                Gegenname = neu.Gegenname ?? "",
                NachfassenTage = neu.NachfassenTage,
                NachfassenAm = neu.NachfassenAm is { } n ? Tag(n) : null,
                ErstelltVon = Benutzer
            };
            try
            {
                // MitAntwort makes the insert return the stored row, which is the only way the
                // server-assigned Id is read back; an empty return throws
                // InvalidOperationException.
                var resp = await _db.Client.From<BelegAnforderung>().Insert(satz, MitAntwort, ct);
                var gelesen = resp.Models.FirstOrDefault()
                              ?? throw new InvalidOperationException("Beleg-Anfrage ohne Rückgabe angelegt.");
                // Id zurück in das Objekt des Aufrufers, damit der Versand denselben Satz
                // weiterführen kann.
                neu.Id = gelesen.Id;
                // The caller's object also receives the firm the row was stored under, which may
                // differ from what it carried.
                neu.FirmaId = firma;
                return gelesen.Id;
            }
            catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
            {
                // A missing table surfaces as a dedicated exception rather than a silent result,
                // because the caller would otherwise hold an object without a stored Id.
                throw new BelegAnforderungNichtEingerichtetException(ex);
            }
        }

        /// <summary>
        /// Returns true only when the row exists in this firm and was not yet sent; a second call
        /// for the same id returns false and changes nothing.
        /// </summary>
        public Task<bool> GesendetAsync(long id, BelegAnforderungVersand versand, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(versand);
            return AendernAsync(id, q => q
                // "Noch nicht gesendet" als Wächter in der Änderung selbst: zwei Läufe desselben
                // Entwurfs verbuchen nicht doppelt (Vergleich: gesendet_am ist null).
                .Filter("gesendet_am", Operator.Is, "null")
                .Set(x => x.MessageId, OhneKlammern(versand.MessageId))
                .Set(x => x.KontoId, versand.KontoId)
                .Set(x => x.Empfaenger, versand.Empfaenger ?? "")
                .Set(x => x.Betreff, versand.Betreff ?? "")
                .Set(x => x.SignaturHtml, versand.SignaturHtml)
                .Set(x => x.GesendetAm, Utc(versand.GesendetAm))
                .Set(x => x.GesendetVon, Benutzer)
                .Set(x => x.NachfassenTage, versand.NachfassenTage)
                .Set(x => x.NachfassenAm, versand.NachfassenAm is { } n ? Tag(n) : null), ct);
        }

        /// <summary>
        /// Changes reminder days and date only while no reminder has gone out; a null am clears the
        /// date. Returns false once nachgefasst_am is set or the row is not found.
        /// </summary>
        public Task<bool> NachfassenSetzenAsync(long id, int tage, DateTime? am, CancellationToken ct = default)
        {
            return AendernAsync(id, q => q
                .Filter("nachgefasst_am", Operator.Is, "null")
                .Set(x => x.NachfassenTage, tage)
                .Set(x => x.NachfassenAm, am is { } n ? Tag(n) : null), ct);
        }

        /// <summary>
        /// Lists rows that are sent, unanswered, not done, not yet reminded and due on or before
        /// bisTag, earliest due first. Rows with a null nachfassen_am drop out, because a SQL
        /// comparison with null is never true.
        /// </summary>
        public async Task<IReadOnlyList<BelegAnforderung>> FaelligAsync(DateTime bisTag,
            CancellationToken ct = default)
        {
            await _db.EnsureSessionValidAsync(ct: ct);
            int firma = _db.GetFirmaIdOrThrow();
            try
            {
                var resp = await _db.Client.From<BelegAnforderung>()
                    .Filter("firma_id", Operator.Equals, firma)
                    // Gesendet, ohne Antwort, nicht erledigt, noch nicht nachgefasst.
                    .Not("gesendet_am", Operator.Is, "null")
                    .Filter("beantwortet_am", Operator.Is, "null")
                    .Filter("erledigt_am", Operator.Is, "null")
                    .Filter("nachgefasst_am", Operator.Is, "null")
                    // Fälligkeit als Postgres-date: das ISO-Datum vergleicht der Server ohne Zeitzone.
                    .Filter("nachfassen_am", Operator.LessThanOrEqual,
                        bisTag.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                    .Order("nachfassen_am", Ordering.Ascending)
                    .Order("id", Ordering.Ascending)
                    .Get(ct);
                return resp.Models.ToList();
            }
            catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
            {
                return Array.Empty<BelegAnforderung>();
            }
        }

        /// <summary>
        /// Claims one reminder: sets nachgefasst_am only while every guard still holds. A true
        /// result means this caller won the row; false means it was already claimed, answered or
        /// done, or the reminder is switched off. FaelligAsync does not check nachfassen_tage; this
        /// update does.
        /// </summary>
        public Task<bool> ErinnerungBeanspruchenAsync(long id, string? messageId, DateTime jetzt,
            CancellationToken ct = default)
        {
            // "Nachgefasst" als Wächter in der Änderung selbst: zwei Läufe desselben Zeitpunkts
            // verschicken nicht doppelt.
            return AendernAsync(id, q => q
                .Filter("nachgefasst_am", Operator.Is, "null")
                .Filter("beantwortet_am", Operator.Is, "null")
                .Filter("erledigt_am", Operator.Is, "null")
                // Tage > 0 gehört zu dieser Menge: deaktiviert der Nutzer die Erinnerung,
                // verschickt der Fälligkeitslauf nichts mehr.
                .Filter("nachfassen_tage", Operator.GreaterThan, "0")
                .Not("nachfassen_am", Operator.Is, "null")
                .Set(x => x.NachgefasstAm, Utc(jetzt))
                .Set(x => x.NachfassMessageId, OhneKlammern(messageId)), ct);
        }

        /// <summary>
        /// Undoes a claim after a failed reminder: clears nachgefasst_am and the message id so
        /// FaelligAsync lists the row again, increments nachfass_versuche and stores the error. A
        /// row that is not found returns without change.
        /// </summary>
        public async Task ErinnerungFreigebenAsync(long id, string? fehler, CancellationToken ct = default)
        {
            await _db.EnsureSessionValidAsync(ct: ct);
            int firma = _db.GetFirmaIdOrThrow();
            try
            {
                var resp = await _db.Client.From<BelegAnforderung>()
                    .Filter("firma_id", Operator.Equals, firma)
                    .Filter("id", Operator.Equals, id.ToString(CultureInfo.InvariantCulture))
                    .Get(ct);
                var stand = resp.Models.FirstOrDefault();
                if (stand == null) return;
                // Der gelesene Zählerstand ist Wächter der Änderung: eine parallele Freigabe
                // dazwischen lässt diese ins Leere laufen, statt den Zähler zu verlieren.
                await _db.Client.From<BelegAnforderung>()
                    .Filter("firma_id", Operator.Equals, firma)
                    .Filter("id", Operator.Equals, id.ToString(CultureInfo.InvariantCulture))
                    .Filter("nachfass_versuche", Operator.Equals, stand.NachfassVersuche)
                    .Set(x => x.NachgefasstAm, null)
                    .Set(x => x.NachfassMessageId, null)
                    .Set(x => x.NachfassVersuche, stand.NachfassVersuche + 1)
                    .Set(x => x.NachfassFehler, Kuerze(fehler, 1000))
                    .Update(MitAntwort, ct);
            }
            catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
            {
                throw new BelegAnforderungNichtEingerichtetException(ex);
            }
        }

        /// <summary>
        /// Records the first answer only. Later calls return false, so an earlier match is never
        /// overwritten. Sender and subject are cut to 320 and 400 characters.
        /// </summary>
        public Task<bool> BeantwortetAsync(long id, BelegAnforderungAntwort antwort,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(antwort);
            return AendernAsync(id, q => q
                .Filter("beantwortet_am", Operator.Is, "null")
                .Set(x => x.BeantwortetAm, Utc(antwort.Datum))
                .Set(x => x.AntwortEmailId, antwort.EmailId)
                .Set(x => x.AntwortVon, Kuerze(antwort.Absender, 320))
                .Set(x => x.AntwortBetreff, Kuerze(antwort.Betreff, 400)), ct);
        }

        /// <summary>
        /// Marks the row done once; the reason is cut to 40 characters, and a row already done
        /// returns false.
        /// </summary>
        public Task<bool> ErledigtAsync(long id, string grund, DateTime am,
            CancellationToken ct = default)
        {
            return AendernAsync(id, q => q
                .Filter("erledigt_am", Operator.Is, "null")
                .Set(x => x.ErledigtAm, Utc(am))
                .Set(x => x.ErledigtGrund, Kuerze(grund, 40)), ct);
        }

        /// <summary>
        /// Collects candidate replies in one account by two routes: mails whose in_reply_to matches
        /// a sent message id, and mails with attachments from a known sender. Ids lose their
        /// brackets, blanks are dropped and case-insensitive duplicates merged; senders are trimmed
        /// and kept only when they contain '@'. With nothing left to search, it returns at once
        /// without touching the database.
        /// </summary>
        public async Task<IReadOnlyList<BelegAnforderungAntwort>> AntwortenAsync(int kontoId,
            IReadOnlyCollection<string> messageIds, IReadOnlyCollection<string> absender,
            DateTime ab, CancellationToken ct = default)
        {
            var ids = (messageIds ?? Array.Empty<string>()).Select(OhneKlammern)
                .Where(m => m.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Zweiter Weg: Antworten nach Absender, auch ohne passendes In-Reply-To.
            var adressen = (absender ?? Array.Empty<string>()).Select(a => (a ?? "").Trim())
                .Where(a => a.Contains('@')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (ids.Count == 0 && adressen.Count == 0) return Array.Empty<BelegAnforderungAntwort>();
            await _db.EnsureSessionValidAsync(ct: ct);
            int firma = _db.GetFirmaIdOrThrow();
            // Keyed by email id, so a mail found by both routes appears only once.
            var gefunden = new Dictionary<long, BelegAnforderungAntwort>();
            // Nachricht im Konto und danach: eine Antwort, älter als der Versand, war keine.
            foreach (var chunk in ids.Chunk(Block))
            {
                // One query per chunk of up to Block ids, filtered on the account and on mails
                // dated at or after ab.
                var zeilen = await _db.Client.From<MailZeile>()
                    .Select(MailSpalten)
                    .Filter("firma_id", Operator.Equals, firma)
                    .Filter("konto_id", Operator.Equals, kontoId)
                    .Filter("datum", Operator.GreaterThanOrEqual, Zeit(ab))
                    .Filter("in_reply_to", Operator.In, chunk.Select(x => (object)x).ToList())
                    .Get(ct);
                Einpacken(zeilen.Models, gefunden);
            }
            foreach (var adr in adressen)
            {
                var zeilen = await _db.Client.From<MailZeile>()
                    .Select(MailSpalten)
                    .Filter("firma_id", Operator.Equals, firma)
                    .Filter("konto_id", Operator.Equals, kontoId)
                    .Filter("datum", Operator.GreaterThanOrEqual, Zeit(ab))
                    // Auf diesem Weg zählen nur Nachrichten mit Anhang.
                    .Filter("has_attachments", Operator.Equals, "true")
                    .Filter("emailFrom", Operator.ILike, "%" + adr + "%")
                    .Order("datum", Ordering.Descending)
                    .Limit(50)
                    .Get(ct);
                Einpacken(zeilen.Models, gefunden);
            }
            // Sorted by mail date, then by email id, so the order is stable across runs.
            return gefunden.Values.OrderBy(a => a.Datum).ThenBy(a => a.EmailId).ToList();
        }

        /// <summary>
        /// Returns the subset of the given transaction ids that are not reconciled. Ids of zero or
        /// below are dropped, ids missing from bank_transaktionen never appear, and an empty input
        /// returns an empty set without a query.
        /// </summary>
        public async Task<IReadOnlySet<int>> OffeneUmsaetzeAsync(IReadOnlyCollection<int> umsatzIds,
            CancellationToken ct = default)
        {
            var ids = (umsatzIds ?? Array.Empty<int>()).Where(i => i > 0).Distinct().ToList();
            var offen = new HashSet<int>();
            if (ids.Count == 0) return offen;
            await _db.EnsureSessionValidAsync(ct: ct);
            int firma = _db.GetFirmaIdOrThrow();
            foreach (var chunk in ids.Chunk(Block))
            {
                var resp = await _db.Client.From<UmsatzZeile>()
                    .Select("id,abgeglichen")
                    .Filter("firma_id", Operator.Equals, firma)
                    .Filter("id", Operator.In, chunk.Select(x => (object)x).ToList())
                    .Get(ct);
                foreach (var zeile in resp.Models)
                {
                    // A null abgeglichen counts as not reconciled, so such a transaction is
                    // reported as open.
                    if (!zeile.Abgeglichen.GetValueOrDefault()) offen.Add(zeile.Id);
                }
            }
            return offen;
        }

        /// <summary>
        /// Deletes unsent drafts created before vor, at most 500 per call, so a larger backlog
        /// needs further calls. Returns the number of ids selected, not the number of rows the
        /// delete actually removed.
        /// </summary>
        public async Task<int> AlteEntwuerfeLoeschenAsync(DateTime vor, CancellationToken ct = default)
        {
            await _db.EnsureSessionValidAsync(ct: ct);
            int firma = _db.GetFirmaIdOrThrow();
            try
            {
                var alt = await _db.Client.From<BelegAnforderung>()
                    .Select("id")
                    .Filter("firma_id", Operator.Equals, firma)
                    .Filter("gesendet_am", Operator.Is, "null")
                    .Filter("erstellt_am", Operator.LessThan, Zeit(vor))
                    .Limit(500)
                    .Get(ct);
                // The ids are boxed to object because the In filter takes a list of objects.
                var ids = alt.Models.Select(z => (object)z.Id).ToList();
                if (ids.Count == 0) return 0;
                // Der Löschbefehl wiederholt den Wächter "noch nicht gesendet" im Befehl selbst.
                await _db.Client.From<BelegAnforderung>()
                    .Filter("firma_id", Operator.Equals, firma)
                    .Filter("gesendet_am", Operator.Is, "null")
                    .Filter("id", Operator.In, ids)
                    .Delete(cancellationToken: ct);
                return ids.Count;
            }
            catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
            {
                return 0;
            }
        }

        /// <summary>
        /// Shared conditional update: scopes to firm and id, lets the caller add guards and Set
        /// calls, then runs Update with MitAntwort. It returns true only when at least one row came
        /// back, meaning the row exists and every guard matched.
        /// </summary>
        private async Task<bool> AendernAsync(long id,
            Func<Supabase.Postgrest.Interfaces.IPostgrestTable<BelegAnforderung>,
                Supabase.Postgrest.Interfaces.IPostgrestTable<BelegAnforderung>> aenderung,
            CancellationToken ct)
        {
            await _db.EnsureSessionValidAsync(ct: ct);
            int firma = _db.GetFirmaIdOrThrow();
            try
            {
                var q = _db.Client.From<BelegAnforderung>()
                    .Filter("firma_id", Operator.Equals, firma)
                    .Filter("id", Operator.Equals,
                        id.ToString(CultureInfo.InvariantCulture));
                var resp = await aenderung(q).Update(MitAntwort, ct);
                return resp.Models.Count > 0;
            }
            catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
            {
                throw new BelegAnforderungNichtEingerichtetException(ex);
            }
        }

        /// <summary>
        /// UTC timestamp to the second with a Z suffix; fractional seconds are dropped, so
        /// 10:00:00.900 is compared as 10:00:00.
        /// </summary>
        private static string Zeit(DateTime wert) => Utc(wert).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        /// <summary>
        /// Asks Postgrest to return the affected rows. AendernAsync depends on this for its bool
        /// and AnlegenAsync for the new Id.
        /// </summary>
        private static readonly Supabase.Postgrest.QueryOptions MitAntwort =
            new() { Returning = Supabase.Postgrest.QueryOptions.ReturnType.Representation };

        /// <summary>
        /// Spaltenklasse einer EmailReceived-Zeile für die Antwortsuche.
        /// </summary>
        [Supabase.Postgrest.Attributes.Table("EmailReceived")]
        private sealed class MailZeile : Supabase.Postgrest.Models.BaseModel
        {
            /// <summary>
            /// Maps only the columns named in MailSpalten; Einpacken turns each row into a
            /// BelegAnforderungAntwort.
            /// </summary>
            [Supabase.Postgrest.Attributes.PrimaryKey("id", false)]
            public long Id { get; set; }

            [Supabase.Postgrest.Attributes.Column("konto_id", ignoreOnInsert: false)]
            public int? KontoId { get; set; }

            [Supabase.Postgrest.Attributes.Column("emailFrom", ignoreOnInsert: false)]
            public string? Absender { get; set; }

            [Supabase.Postgrest.Attributes.Column("betreff", ignoreOnInsert: false)]
            public string? Betreff { get; set; }

            [Newtonsoft.Json.JsonConverter(typeof(SharedModels.UtcTimestamptzConverter))]
            [Supabase.Postgrest.Attributes.Column("datum", ignoreOnInsert: false)]
            public DateTime Datum { get; set; }

            [Supabase.Postgrest.Attributes.Column("in_reply_to", ignoreOnInsert: false)]
            public string? InReplyTo { get; set; }

            [Supabase.Postgrest.Attributes.Column("message_id", ignoreOnInsert: false)]
            public string? MessageId { get; set; }

            [Supabase.Postgrest.Attributes.Column("has_attachments", ignoreOnInsert: false)]
            public bool? HatAnhang { get; set; }

            [Supabase.Postgrest.Attributes.Column("folder_role", ignoreOnInsert: false)]
            public string? Ordnerrolle { get; set; }
        }

        /// <summary>
        /// Minimal mapping of bank_transaktionen for OffeneUmsaetzeAsync; only id and abgeglichen
        /// are selected.
        /// </summary>
        [Supabase.Postgrest.Attributes.Table("bank_transaktionen")]
        private sealed class UmsatzZeile : Supabase.Postgrest.Models.BaseModel
        {
            [Supabase.Postgrest.Attributes.PrimaryKey("id", false)]
            public int Id { get; set; }

            [Supabase.Postgrest.Attributes.Column("abgeglichen", ignoreOnInsert: false)]
            public bool? Abgeglichen { get; set; }
        }

        /// <summary>
        /// Local times are converted, so 10:00 local at UTC+2 becomes 08:00 UTC; unspecified times
        /// keep their clock value and are only labelled UTC.
        /// </summary>
        private static DateTime Utc(DateTime wert) => wert.Kind switch
        {
            DateTimeKind.Utc => wert,
            DateTimeKind.Local => wert.ToUniversalTime(),
            _ => DateTime.SpecifyKind(wert, DateTimeKind.Utc)
        };

        /// <summary>
        /// Datum als UTC-Mitternacht.
        /// </summary>
        internal static DateTime Tag(DateTime wert) =>
            DateTime.SpecifyKind(wert.Date, DateTimeKind.Utc);

        /// <summary>
        /// Null becomes "", and longer text keeps its first laenge characters: a 45-character
        /// reason with limit 40 keeps 40.
        /// </summary>
        private static string Kuerze(string? wert, int laenge)
        {
            string s = wert ?? "";
            return s.Length > laenge ? s[..laenge] : s;
        }

        /// <summary>
        /// Trims blanks, then angle brackets, then blanks again: " &lt; abc@x &gt; " becomes
        /// "abc@x", and null becomes "".
        /// </summary>
        private static string OhneKlammern(string? messageId) =>
            (messageId ?? "").Trim().Trim('<', '>').Trim();

        /// <summary>
        /// Adds each mail to the shared map, skipping rows whose folder role is exactly "Sent" or
        /// "Drafts". A null role counts as a reply, a later row with the same id replaces an
        /// earlier one, and HatAnhang is true only when the column is true.
        /// </summary>
        private static void Einpacken(IEnumerable<MailZeile> zeilen,
            Dictionary<long, BelegAnforderungAntwort> gefunden)
        {
            foreach (var z in zeilen)
            {
                // Versandordner und Entwürfe sind keine Antwort.
                string rolle = z.Ordnerrolle ?? "";
                if (rolle == "Sent" || rolle is "Drafts") continue;
                gefunden[z.Id] = new BelegAnforderungAntwort(z.Id, z.KontoId,
                    z.Absender ?? "", z.Betreff ?? "", z.Datum, z.InReplyTo, z.MessageId,
                    z.HatAnhang == true);
            }
        }
    }
}
