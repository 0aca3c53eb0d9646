/*
 * Builds a canonical SHA-256 hash over named payload fields and decides whether an incoming
 * workflow mutation is new, an identical repeat of a stored operation, or a conflicting reuse. The
 * caller puts the firm, request id, payload hash from BerechnePayloadHash and the operation and
 * target into an EingangMutationskontext. It passes that to PruefeWorkflowMutation together with
 * the stored EingangOperation, if one exists. Both sides are validated before comparing. Invalid
 * current input raises ArgumentException, and an invalid stored record raises
 * InvalidOperationException.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using BribeRio.SharedModels.Eingang;

namespace BribeRio.SharedModels.Eingang;

/// <summary>
/// Holds the values of the current request; ZielObjektId may be null only for creation operations.
/// </summary>
public sealed record EingangMutationskontext(
    int FirmaId,
    Guid RequestId,
    string PayloadHash,
    EingangOperationTyp OperationTyp,
    EingangHistorieObjektTyp ZielObjektTyp,
    int? ZielObjektId);

public sealed record EingangIdempotenzPruefErgebnis(
    EingangIdempotenzStatus Status,
    int? ZielObjektId);

public static class EingangIdempotenzLogik
{
    /// <summary>
    /// Written at the start of every hashed byte sequence, so changing this text changes every hash
    /// and stored hashes would stop matching.
    /// </summary>
    private const string FormatPraefix = "OO-EINGANG-IDEMPOTENZ-V1";

    public static string BerechnePayloadHash(
        IReadOnlyCollection<KeyValuePair<string, string?>> felder)
    {
        ArgumentNullException.ThrowIfNull(felder);

        // Copying once lets the duplicate check, the count and the sort all work on the same
        // snapshot.
        var geordneteFelder = felder.ToArray();
        var schluessel = new HashSet<string>(StringComparer.Ordinal);
        foreach (var feld in geordneteFelder)
        {
            // Duplicate keys are rejected because the stable OrderBy would keep them in input
            // order, making the hash depend on insertion order.
            if (string.IsNullOrWhiteSpace(feld.Key) || !schluessel.Add(feld.Key))
            {
                throw new ArgumentException(
                    "Feldschluessel muessen eindeutig und nicht leer sein.",
                    nameof(felder));
            }
        }

        using var stream = new MemoryStream();
        SchreibeBytefolge(stream, Encoding.UTF8.GetBytes(FormatPraefix));
        // Every string is written with a 4-byte big-endian length first, so field boundaries are
        // unambiguous: keys "ab","c" and "a","bc" encode differently.
        SchreibeInt32(stream, geordneteFelder.Length);

        // Ordinal sorting makes the hash independent of insertion order and of the current
        // culture.
        foreach (var feld in geordneteFelder.OrderBy(
            feld => feld.Key,
            StringComparer.Ordinal))
        {
            SchreibeBytefolge(stream, Encoding.UTF8.GetBytes(feld.Key));
            // The marker keeps null and empty apart: null writes only byte 0, while "" writes 1
            // followed by four zero length bytes.
            stream.WriteByte((byte)(feld.Value is null ? 0 : 1));
            if (feld.Value is not null)
            {
                SchreibeBytefolge(stream, Encoding.UTF8.GetBytes(feld.Value));
            }
        }

        var hash = SHA256.HashData(stream.ToArray());
        // Lowercase hex gives exactly 64 characters, the form IstGueltigerPayloadHash requires.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static EingangIdempotenzPruefErgebnis PruefeWorkflowMutation(
        EingangMutationskontext aktuell,
        EingangOperation? gespeicherteOperation)
    {
        ArgumentNullException.ThrowIfNull(aktuell);
        PruefeAktuellenKontext(aktuell);

        // With no stored record the mutation is new, and the current target id is passed through,
        // which may be null for a creation.
        if (gespeicherteOperation is null)
        {
            return new EingangIdempotenzPruefErgebnis(
                EingangIdempotenzStatus.Neu,
                aktuell.ZielObjektId);
        }

        PruefeGespeicherteOperation(gespeicherteOperation);

        // Every field must match. If the current target id is null, as for a creation, the stored
        // id is not compared, so a retried creation still counts as identical.
        var entspricht =
            gespeicherteOperation.FirmaId == aktuell.FirmaId &&
            gespeicherteOperation.RequestId == aktuell.RequestId &&
            string.Equals(
                gespeicherteOperation.PayloadHash,
                aktuell.PayloadHash,
                StringComparison.Ordinal) &&
            gespeicherteOperation.OperationTyp == aktuell.OperationTyp &&
            gespeicherteOperation.ZielObjektTyp == aktuell.ZielObjektTyp &&
            (!aktuell.ZielObjektId.HasValue ||
             gespeicherteOperation.ZielObjektId == aktuell.ZielObjektId.Value);

        // The stored target id is returned in both outcomes, so a repeat can report the object
        // produced the first time.
        return new EingangIdempotenzPruefErgebnis(
            entspricht
                ? EingangIdempotenzStatus.IdentischeWiederholung
                : EingangIdempotenzStatus.Konflikt,
            gespeicherteOperation.ZielObjektId);
    }

    /// <summary>
    /// Accepts exactly 64 characters of 0-9 and a-f; uppercase hex fails.
    /// </summary>
    public static bool IstGueltigerPayloadHash(string? payloadHash)
    {
        return payloadHash is { Length: 64 } &&
               payloadHash.All(zeichen =>
                   zeichen is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    private static void PruefeAktuellenKontext(
        EingangMutationskontext aktuell)
    {
        if (aktuell.FirmaId <= 0)
        {
            throw new ArgumentException(
                "Workflow-Mutationen erfordern eine gueltige FirmaId.",
                nameof(aktuell));
        }

        if (aktuell.RequestId == Guid.Empty)
        {
            throw new ArgumentException(
                "Workflow-Mutationen erfordern eine nicht leere RequestId.",
                nameof(aktuell));
        }

        if (!IstGueltigerPayloadHash(aktuell.PayloadHash))
        {
            throw new ArgumentException(
                "Der Payload-Hash muss ein SHA-256-Hash in 64 Kleinbuchstaben-Hexzeichen sein.",
                nameof(aktuell));
        }

        // Unbekannt is a defined member but still rejected, like any undefined numeric value.
        if (!Enum.IsDefined(aktuell.OperationTyp) ||
            aktuell.OperationTyp == EingangOperationTyp.Unbekannt)
        {
            throw new ArgumentException(
                "Der Operationstyp ist ungueltig.",
                nameof(aktuell));
        }

        if (!Enum.IsDefined(aktuell.ZielObjektTyp))
        {
            throw new ArgumentException(
                "Der Zielobjekttyp ist ungueltig.",
                nameof(aktuell));
        }

        // A given target id must be positive. Null is allowed only when IstErstellungsoperation is
        // true, e.g. EingangErfassen with null passes.
        if (aktuell.ZielObjektId is <= 0 ||
            (aktuell.ZielObjektId is null &&
             !IstErstellungsoperation(aktuell.OperationTyp)))
        {
            throw new ArgumentException(
                "Die Zielobjekt-ID ist fuer diese Operation ungueltig.",
                nameof(aktuell));
        }
    }

    private static void PruefeGespeicherteOperation(
        EingangOperation operation)
    {
        // The stored target id is not nullable, so it must always be positive, and the timestamp
        // must carry DateTimeKind.Utc.
        if (operation.FirmaId <= 0 ||
            operation.RequestId == Guid.Empty ||
            !IstGueltigerPayloadHash(operation.PayloadHash) ||
            !Enum.IsDefined(operation.OperationTyp) ||
            operation.OperationTyp == EingangOperationTyp.Unbekannt ||
            !Enum.IsDefined(operation.ZielObjektTyp) ||
            operation.ZielObjektId <= 0 ||
            operation.ErstelltAmUtc.Kind != DateTimeKind.Utc)
        {
            throw new InvalidOperationException(
                "Der gespeicherte Idempotenzdatensatz ist ungueltig.");
        }
    }

    /// <summary>
    /// These six operation types are the only ones allowed to arrive without a target id.
    /// </summary>
    private static bool IstErstellungsoperation(
        EingangOperationTyp operationTyp)
    {
        return operationTyp is EingangOperationTyp.ServiceanfrageErstellen
            or EingangOperationTyp.EingangserwartungErstellen
            or EingangOperationTyp.EingangErfassen
            or EingangOperationTyp.AnhangHinzufuegen
            or EingangOperationTyp.ErinnerungErzeugen
            or EingangOperationTyp.AbschlussvorschlagErzeugen;
    }

    private static void SchreibeBytefolge(Stream stream, byte[] bytes)
    {
        SchreibeInt32(stream, bytes.Length);
        stream.Write(bytes);
    }

    /// <summary>
    /// Big-endian fixes the byte order, so the hash does not depend on the machine's endianness.
    /// </summary>
    private static void SchreibeInt32(Stream stream, int wert)
    {
        Span<byte> buffer = stackalloc byte[sizeof(int)];
        BinaryPrimitives.WriteInt32BigEndian(buffer, wert);
        stream.Write(buffer);
    }
}
