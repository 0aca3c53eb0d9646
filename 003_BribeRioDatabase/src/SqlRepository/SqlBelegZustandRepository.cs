using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.SqlClient;

using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
     /// <summary>
     /// SQL-Server-Adapter für den Projektbeleg-Stand:
     /// setzt vollständige Zielstände über <c>dbo.BelegZustandSetzen</c>
     /// und liest die append-only-Chronik
     /// <c>dbo.beleg_historie</c>.
     /// </summary>
     public sealed class SqlBelegZustandRepository : IBelegZustandRepository
     {
          // Name der gespeicherten Prozedur
          private const string ProzedurZustandSetzen = "dbo.BelegZustandSetzen";

          // Spaltenbreiten der Prozedurparameter
          private const int LaengeBelegTyp = 60;
          /// <summary>
          /// These sizes are sent as parameter lengths; a longer string value is truncated to this
          /// length by the provider before it reaches the procedure.
          /// </summary>
          private const int LaengeBelegNummer = 80;
          private const int LaengeStornoBemerkung = 1000;
          private const int LaengeSpiegelStatus = 100;
          private const int LaengeName = 200;
          private const int LaengeFeld = 256;
          private const int LaengeQuelle = 256;
          // NVARCHAR(MAX) (Alt-/Neuwert, Bemerkung)
          private const int LaengeMax = -1;

          /// <summary>
          /// Liefert jedes Mal frische, noch geschlossene Verbindungen.
          /// </summary>
          private readonly Func<SqlConnection> _connectionFactory;

          /// <summary>
          /// Liefert die ID der aktiven Firma (Mandantentrennung).
          /// </summary>
          private readonly Func<int> _firmaIdProvider;

          /// <summary>
          /// Initialisiert den Adapter.
          /// </summary>
          /// <param name="connectionFactory">
          /// Liefert eine noch geschlossene <see cref="SqlConnection"/>.
          /// </param>
          /// <param name="firmaIdProvider">
          /// Liefert die ID der aktiven Firma.
          /// </param>
          /// <exception cref="ArgumentNullException">
          /// Beim Fehlen von Factory oder Firmen-Provider.
          /// </exception>
          public SqlBelegZustandRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
          {
               // The factory is called once per operation and the connection is disposed
               // afterwards, so it must hand out a new instance each time.
               _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
               _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
          }

          /// <summary>
          /// Setzt die Projektstatus-Spalten des Belegkopfs über
          /// <c>dbo.BelegZustandSetzen</c> auf den vollständigen Zielstand;
          /// die Prozedur schreibt dabei auch die beleg_historie-Zeile.
          /// </summary>
          /// <param name="request">Vollständiger Zielstand.</param>
          /// <param name="mutation">Append-only-Mutation.</param>
          /// <param name="ct">Abbruchtoken.</param>
          /// <returns>
          /// Der von der Prozedur gelieferte Dokumentkopf oder
          /// <see langword="null"/>, wenn sie keine Zeile liefert.
          /// </returns>
          /// <exception cref="ArgumentNullException">Wenn ein Eingabeobjekt <see langword="null"/> ist.</exception>
          /// <exception cref="ArgumentException">
          /// Bei fehlender ID/Belegart/Nummer oder leerer RequestId.
          /// </exception>
          /// <exception cref="InvalidOperationException">
          /// Wenn keine Firma aktiv ist oder die Firma des Mutationskontexts
          /// nicht der aktiven Firma entspricht.
          /// </exception>
          /// <exception cref="BelegZustandConflictException">
          /// Bei Ablehnung durch die Prozedur (Fehlernummer ab 50000),
          /// Deadlock, Sperr-Timeout oder Schlüsselverletzung.
          /// </exception>
          /// <exception cref="SqlException">Bei übrigen SQL-Fehlern.</exception>
          /// <exception cref="OperationCanceledException">Bei Abbruch über <paramref name="ct"/>.</exception>
          public async Task<Dokument?> SetzeZustandAsync(BelegZustandRequest request, BelegMutationskontext mutation, CancellationToken ct = default)
          {
               ArgumentNullException.ThrowIfNull(request);
               ArgumentNullException.ThrowIfNull(mutation);

               var belegTyp = Getrimmt(request.BelegTyp);
               var belegNummer = Getrimmt(request.BelegNummer);
               // Type and number are checked after trimming, so whitespace-only values are
               // rejected just like empty ones.
               if (request.BelegId <= 0 || belegTyp.Length == 0 || belegNummer.Length == 0)
               {
                    throw new ArgumentException(
                         "Zum Setzen des Zustands gehören Beleg-ID, Belegart und Belegnummer: "
                         + "die ID trifft die Zeile in dbo.Dokumente, Art und Nummer bilden den Schlüssel der Chronik.",
                         nameof(request));
               }

               // The active company is read once and reused for the check and the parameter, so
               // the mutation check and the write always use the same value.
               var firma = AktiveFirma();
               // Validation happens before the connection is opened, so bad input never costs a
               // round trip.
               PruefeMutation(mutation, firma);

               await using var connection = _connectionFactory();
               await connection.OpenAsync(ct);

               await using var cmd = connection.CreateCommand();
               cmd.CommandType = CommandType.StoredProcedure;
               cmd.CommandText = ProzedurZustandSetzen;
               FuelleParameter(cmd, request, mutation, firma, belegTyp, belegNummer);

               try
               {
                    // The reader is disposed before leaving the try block, so a conflict raised
                    // while reading the first row is also caught and wrapped.
                    await using var reader = await cmd.ExecuteReaderAsync(ct);
                    if (await reader.ReadAsync(ct))
                    {
                         return SqlModelMapper.Map<Dokument>(reader);
                    }
               }
               catch (SqlException ex) when (IstKonfliktFehler(ex.Number))
               {
                    throw new BelegZustandConflictException(
                         "Der Belegzustand konnte nicht gesetzt werden: Der Beleg wurde zwischenzeitlich geändert "
                         + "oder gelöscht, oder er gehört nicht zur aktiven Firma.", ex);
               }

               // Reached when the procedure returns no row; callers get null rather than an
               // exception in that case.
               return null;
          }

          /// <summary>
          /// Liest die Belegstand-Chronik (<c>dbo.beleg_historie</c>) eines
          /// Belegs innerhalb der aktiven Firma nach Eintragszeitpunkt und
          /// id geordnet. Leere Belegnummer liefert eine leere Liste.
          /// </summary>
          /// <param name="belegTyp">Belegart.</param>
          /// <param name="belegNummer">Belegnummer.</param>
          /// <param name="ct">Abbruchtoken.</param>
          /// <returns>Die Historie in chronologischer Reihenfolge.</returns>
          public async Task<IReadOnlyList<BelegHistorie>> LadeHistorieAsync(string belegTyp, string belegNummer, CancellationToken ct = default)
          {
               // Only the number decides the early exit; an empty type is still sent and simply
               // matches no rows unless such rows exist.
               var nummer = Getrimmt(belegNummer);
               if (nummer.Length == 0)
                    return Array.Empty<BelegHistorie>();

               var firma = AktiveFirma();
               await using var connection = _connectionFactory();
               await connection.OpenAsync(ct);

               await using var cmd = connection.CreateCommand();
               // Ordering by id after the timestamp makes entries with equal timestamps come back
               // in a stable order.
               cmd.CommandText = """
SELECT * FROM dbo.beleg_historie
WHERE firma_id = @firma AND beleg_typ = @typ AND beleg_nummer = @nr
ORDER BY erstellt_am_utc, id;
""";
               // The company filter keeps another tenant's history out of the result even when
               // type and number coincide.
               cmd.Parameters.Add("@firma", SqlDbType.Int).Value = firma;
               cmd.Parameters.Add("@typ", SqlDbType.NVarChar, LaengeBelegTyp).Value = Getrimmt(belegTyp);
               cmd.Parameters.Add("@nr", SqlDbType.NVarChar, LaengeBelegNummer).Value = nummer;

               var chronik = new List<BelegHistorie>();
               await using var reader = await cmd.ExecuteReaderAsync(ct);
               while (await reader.ReadAsync(ct))
               {
                    chronik.Add(SqlModelMapper.Map<BelegHistorie>(reader));
               }
               return chronik;
          }

          /// <summary>
          /// Befüllt die Prozedurparameter vollständig (alle Werte typisiert
          /// und längenbegrenzt).
          /// </summary>
          private static void FuelleParameter(
               SqlCommand cmd,
               BelegZustandRequest request,
               BelegMutationskontext mutation,
               int firma,
               string belegTyp,
               string belegNummer)
          {
               cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = firma;
               cmd.Parameters.Add("@beleg_id", SqlDbType.Int).Value = request.BelegId;
               cmd.Parameters.Add("@beleg_typ", SqlDbType.NVarChar, LaengeBelegTyp).Value = belegTyp;
               cmd.Parameters.Add("@beleg_nummer", SqlDbType.NVarChar, LaengeBelegNummer).Value = belegNummer;
               cmd.Parameters.Add("@request_id", SqlDbType.UniqueIdentifier).Value = mutation.RequestId;

               cmd.Parameters.Add("@bearbeitungsstatus", SqlDbType.SmallInt).Value = EnumWert(request.Bearbeitungsstatus);
               cmd.Parameters.Add("@lieferfortschritt", SqlDbType.SmallInt).Value = EnumWert(request.Lieferfortschritt);
               cmd.Parameters.Add("@abschlussart", SqlDbType.SmallInt).Value = EnumWert(request.Abschlussart);
               cmd.Parameters.Add("@storno_grund", SqlDbType.SmallInt).Value = EnumWert(request.StornoGrund);
               // Cancellation fields go through Db, so null becomes SQL NULL; the audit fields
               // below go through Text, so null becomes an empty string.
               cmd.Parameters.Add("@storno_bemerkung", SqlDbType.NVarChar, LaengeStornoBemerkung).Value = Db(request.StornoBemerkung);
               cmd.Parameters.Add("@status_vor_storno", SqlDbType.SmallInt).Value = EnumWert(request.StatusVorStorno);
               cmd.Parameters.Add("@storniert_am_utc", SqlDbType.DateTime2).Value = Db(request.StorniertAmUtc);
               cmd.Parameters.Add("@storniert_von_benutzer_id", SqlDbType.UniqueIdentifier).Value = Db(request.StorniertVonBenutzerId);
               cmd.Parameters.Add("@storniert_von_name", SqlDbType.NVarChar, LaengeName).Value = Db(request.StorniertVonName);
               // A null mirror status is sent as an empty string, not NULL.
               cmd.Parameters.Add("@spiegel_status", SqlDbType.NVarChar, LaengeSpiegelStatus).Value = Text(request.SpiegelStatus);
               cmd.Parameters.Add("@storniert", SqlDbType.Bit).Value = request.Storniert;

               // Converting the event to Int16 throws OverflowException for values outside
               // -32768..32767 instead of silently truncating.
               cmd.Parameters.Add("@ereignis", SqlDbType.SmallInt).Value = Convert.ToInt16(mutation.Ereignis, CultureInfo.InvariantCulture);
               cmd.Parameters.Add("@feld", SqlDbType.NVarChar, LaengeFeld).Value = Text(mutation.Feld);
               // Size -1 declares NVARCHAR(MAX), so old and new values are never cut to a fixed
               // length on the client side.
               cmd.Parameters.Add("@alter_wert", SqlDbType.NVarChar, LaengeMax).Value = Text(mutation.AlterWert);
               cmd.Parameters.Add("@neuer_wert", SqlDbType.NVarChar, LaengeMax).Value = Text(mutation.NeuerWert);
               cmd.Parameters.Add("@quelle", SqlDbType.NVarChar, LaengeQuelle).Value = Text(mutation.Quelle);
               cmd.Parameters.Add("@benutzer_id", SqlDbType.UniqueIdentifier).Value = Db(mutation.BenutzerId);
               cmd.Parameters.Add("@benutzer_name", SqlDbType.NVarChar, LaengeName).Value = Text(mutation.BenutzerName);
               cmd.Parameters.Add("@bemerkung", SqlDbType.NVarChar, LaengeMax).Value = Text(mutation.Bemerkung);
          }

          /// <summary>
          /// Plausibilisiert den Mutationskontext: die Firma muss der aktiven
          /// Firma entsprechen, die RequestId darf nicht leer sein.
          /// </summary>
          private static void PruefeMutation(BelegMutationskontext mutation, int aktiveFirmaId)
          {
               // The mutation must carry the same company that is written as @firma_id; this keeps
               // a history row from naming a different tenant than the document it changes.
               if (mutation.FirmaId != aktiveFirmaId)
               {
                    throw new InvalidOperationException(
                         "Die Mutation gehört nicht zur aktiven Firma.");
               }

               // An empty RequestId is rejected because it is passed on as @request_id; only a
               // non-empty Guid reaches the procedure.
               if (mutation.RequestId == Guid.Empty)
               {
                    throw new ArgumentException(
                         "Zustandsänderungen erfordern eine nicht leere RequestId.",
                         nameof(mutation));
               }
          }

          /// <summary>
          /// Liefert die aktive Firma oder wirft ohne sie.
          /// </summary>
          private int AktiveFirma()
          {
               var firma = _firmaIdProvider();
               // Zero or negative means no company is selected; both read and write paths stop
               // here instead of querying with an invalid tenant filter.
               if (firma <= 0)
                    throw new InvalidOperationException("Es ist keine aktive Firma ausgewählt.");
               return firma;
          }

          /// <summary>
          /// <see langword="true"/> bei benutzerdefinierter Prozedurablehnung
          /// (Fehlernummer ab 50000), Deadlock (1205), Sperr-Timeout (1222)
          /// oder Schlüsselverletzung (2601, 2627).
          /// </summary>
          private static bool IstKonfliktFehler(int number)
          {
               // SQL Server reserves numbers from 50000 up for user-defined errors, so every such
               // error raised by the procedure counts as a conflict here; 1205 is deadlock victim,
               // 1222 lock request timeout, 2601 and 2627 duplicate key in a unique index or
               // constraint.
               return number >= 50000 || number == 1205 || number == 1222
                    || number == 2601 || number == 2627;
          }

          private static string Getrimmt(string? wert) => (wert ?? string.Empty).Trim();
          /// <summary>
          /// Null becomes an empty string; the value itself is not trimmed, unlike Getrimmt.
          /// </summary>
          private static object Text(string? wert) => wert ?? string.Empty;
          private static object Db(object? wert) => wert ?? DBNull.Value;
          /// <summary>
          /// A null enum becomes SQL NULL, otherwise its numeric value as Int16; an enum whose
          /// value exceeds the SMALLINT range throws OverflowException.
          /// </summary>
          private static object EnumWert<TEnum>(TEnum? wert) where TEnum : struct, System.Enum
              => wert is null ? DBNull.Value : Convert.ToInt16(wert.Value, CultureInfo.InvariantCulture);
     }
}
