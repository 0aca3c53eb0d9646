using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Liefert für belegbezogene Positionen eine deterministische Kennung.
/// Keine Business-Regel, kein UI-Zugriff, keine Datenbankanbindung.
///
/// Die Kennung ist <b>keine</b> Datenbank-ID. Sie wird aus Anker, Firma, Dokumenttyp,
/// Belegnummer, Belegdatum und Positionsindex gebildet. Der Artikel wird nicht
/// verwendet, weil mehrere identische Artikel auf einem Beleg stehen können.
/// </summary>
public static class PositionsSeed
{
    /// <summary>
    /// Version des Seed-Verfahrens.
    /// </summary>
    public const int SeedVersion = 2;

    /// <summary>
    /// UUIDv5-Namensraum. Nie wechseln: eine Änderung ergäbe für alle Positionen
    /// neue Kennungen.
    /// </summary>
    public static readonly Guid NamensraumV1 =
        new Guid("3f2b1d64-9c47-5e18-a0d3-7b6e5c412f90");

    /// <summary>
    /// Der textuelle Seed (für Tests und Diagnose).
    ///
    /// Feld-getrennt mit <c>|</c>:
    ///   "{Anker}|{FirmaId}|{DokumenttypCode}|{Belegnummer}|{Belegdatum yyyyMMdd}|{Index D4}"
    ///
    /// Der Anker steht an der ersten Stelle, nach ihm die Firma. Diese Reihenfolge
    /// ist Teil des Verfahrens — wer sie ändert, versieht alle Belege mit neuen
    /// Schlüsseln.
    ///
    /// Der Dokumenttyp wird <b>immer</b> in den Seed aufgenommen, damit zwei
    /// identische Positionen auf verschiedenen Belegtypen keine Kollision erzeugen.
    /// </summary>
    public static string Bilde(Guid seedAnker, int firmaId, string dokumenttypCode,
        string belegnummer, DateTime belegdatum, int index)
    {
        // Each argument is checked before any part is formatted, so no seed is ever built from
        // incomplete data. The anchor comes first in the seed, so two companies with the same
        // number and date still get different IDs.
        if (!SeedAnkerBrauchbar(seedAnker))
        {
            // Ohne Anker waere die Kennung nicht mehr mandantensicher.
            throw new ArgumentException(
                "Der Seed-Anker fehlt. Ohne ihn wäre die Kennung nicht mandantensicher — zwei Firmen mit gleicher Belegnummer und gleichem Datum bekämen dieselbe Kennung.", nameof(seedAnker));
        }
        // Zero and negative company IDs are rejected, so the company part of the seed is always a
        // positive number.
        if (firmaId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(firmaId), firmaId,
                "Die Firmenkennung muss positiv sein.");
        }
        if (!DokumenttypBrauchbar(dokumenttypCode))
        {
            throw new ArgumentException("Der Dokumenttyp fehlt. Ohne ihn ist der Seed nicht eindeutig.",
                nameof(dokumenttypCode));
        }
        // Besides blank values, purely numeric numbers of zero or below such as "0", "-5" or "000"
        // are rejected here.
        if (!BelegnummerBrauchbar(belegnummer))
        {
            throw new ArgumentException(
                "Die Belegnummer fehlt. Ein Beleg ohne Nummer bekommt keine deterministische Kennung, weil er sich nicht von anderen nummernlosen Belegen desselben Tages unterscheiden lässt.",
                nameof(belegnummer));
        }
        // Index 0 is allowed. D4 pads to four digits, so 7 becomes "0007", while 12345 is written
        // in full and not cut off.
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index,
                "Der Positionsindex darf nicht negativ sein.");
        }

        // Only the date is taken from belegdatum, so two calls on the same day with different
        // times give the same seed. Code and number go in exactly as passed, so " 17" and "17"
        // give different IDs.
        return seedAnker.ToString("D")
            + "|" + firmaId.ToString(CultureInfo.InvariantCulture)
            + "|" + dokumenttypCode
            + "|" + belegnummer
            + "|" + belegdatum.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
            + "|" + index.ToString("D4", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Die deterministische <see cref="Guid"/> (UUIDv5) für die Position.
    /// </summary>
    public static Guid Kennung(Guid seedAnker, int firmaId, string dokumenttypCode,
        string belegnummer, DateTime belegdatum, int index)
    {
        // The arguments are checked by Bilde, so this throws the same exceptions.
        return AusSeed(Bilde(seedAnker, firmaId, dokumenttypCode, belegnummer, belegdatum, index));
    }

    // ----- RFC-4122-UUIDv5 aus SHA-1(Namensraum : Name), Version 5 -----

    /// <summary>Die UUIDv5 für <paramref name="seed"/> im Standardnamensraum.</summary>
    public static Guid AusSeed(string seed)
    {
        return AusSeed(NamensraumV1, seed);
    }

    /// <summary>
    /// RFC-4122 UUIDv5: SHA-1 über den Namensraum-UUID-Bytes (RFC-4122-Reihenfolge)
    /// gefolgt vom UTF-8-kodierten Seed, erste 16 Bytes, Versions- und
    /// Variant-Bits gesetzt und in BCL-Guid-Reihenfolge zurückgegeben.
    /// </summary>
    public static Guid AusSeed(Guid namensraumUuid, string seed)
    {
        // Only null is rejected here. Any other string is hashed unchecked.
        if (seed == null) throw new ArgumentNullException(nameof(seed));

        // ToByteArray puts the first three fields in little-endian order, but UUIDv5 hashes the
        // namespace in RFC byte order, so the bytes are swapped before hashing.
        var ns = Vertausche(namensraumUuid.ToByteArray());
        var name = Encoding.UTF8.GetBytes(seed);
        var payload = new byte[ns.Length + name.Length];
        Buffer.BlockCopy(ns, 0, payload, 0, ns.Length);
        Buffer.BlockCopy(name, 0, payload, ns.Length, name.Length);

        byte[] hash;
        // UUIDv5 requires SHA-1. Any other hash would change every existing ID.
        using (var sha1 = SHA1.Create())
        {
            hash = sha1.ComputeHash(payload);
        }

        var uuid = new byte[16];
        // Only the first 16 of the 20 SHA-1 bytes are used. Bytes 6 and 8 below are positions in
        // RFC order, before the swap back.
        Buffer.BlockCopy(hash, 0, uuid, 0, 16);
        uuid[6] = (byte)((uuid[6] & 0x0F) | (5 << 4));  // Version 5
        uuid[8] = (byte)((uuid[8] & 0x3F) | 0x80);      // Variant 10xx

        // Vom RFC-4122-Big-Endian-Byte-Bild in das BCL-Guid-Byte-Bild tauschen.
        return new Guid(Vertausche(uuid));
    }

    /// <summary>
    /// 32-stellige kleingeschriebene Hex-Darstellung der Kennung (ohne Bindestrich)
    /// — für textuelle Vergleiche.
    /// </summary>
    public static string AlsKennung(Guid kennung)
    {
        // "N" gives 32 lowercase hex digits with no hyphens or braces.
        return kennung.ToString("N");
    }

    /// <summary>
    /// Tauscht ein 16-Byte-UUID-Bild zwischen RFC-4122-Big-Endian und dem .NET-BCL-
    /// Layout: die ersten drei Felder (time_low, time_mid, time_hi_and_version)
    /// werden umgedreht, die letzten 8 bleiben. Die Operation ist als Involution
    /// auf 16-Byte-Arrays eine Selbstinversion.
    /// </summary>
    private static byte[] Vertausche(byte[] bytes)
    {
        // The input is cloned, so the caller's array stays unchanged.
        var result = (byte[])bytes.Clone();
        // The three reversals (4, 2 and 2 bytes) swap time_low, time_mid and time_hi. Bytes 8 to
        // 15 stay as they are, so applying this twice gives back the input.
        Array.Reverse(result, 0, 4);
        Array.Reverse(result, 4, 2);
        Array.Reverse(result, 6, 2);
        return result;
    }

    /// <summary>
    /// Prüft, ob der Seed-Anker brauchbar ist (nicht leer). Ohne ihn waere die
    /// Kennung nicht mehr mandantensicher.
    /// </summary>
    public static bool SeedAnkerBrauchbar(Guid seedAnker) => seedAnker != Guid.Empty;

    /// <summary>
    /// Prüft, ob die Belegnummer brauchbar ist (nicht leer, nicht nur Leerraum).
    /// </summary>
    public static bool BelegnummerBrauchbar(string belegnummer)
    {
        if (string.IsNullOrWhiteSpace(belegnummer)) return false;
        // Numerische Nummern von 0 oder kleiner gelten als nicht brauchbar.
        if (long.TryParse(belegnummer.Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var n) && n <= 0)
        {
            // A numeric number of zero or below is refused, e.g. "0" or " -3 ". Non-numeric
            // numbers and digit strings too long for a long fail TryParse and are accepted.
            return false;
        }
        return true;
    }

    /// <summary>
    /// Prüft, ob der Dokumenttyp brauchbar ist (nicht leer, nicht nur Leerraum).
    /// </summary>
    public static bool DokumenttypBrauchbar(string dokumenttypCode)
    {
        return !string.IsNullOrWhiteSpace(dokumenttypCode);
    }
}
