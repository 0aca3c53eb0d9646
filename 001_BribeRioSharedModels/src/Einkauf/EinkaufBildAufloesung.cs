using System;
using System.IO;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Die Mindestauflösung für Fotos zur Ware. Ein Beleg, der zu klein ist, um
/// ihn später zu lesen, ist kein Nachweis. Reine Logik, keine I/O:
/// Backend und Dokpool prüfen damit identisch.
/// </summary>
public static class EinkaufBildAufloesung
{
  /// <summary>
  /// Kurze Kante in Pixeln (Breite oder Höhe, was kleiner ist). Darunter kann ein
  /// Mensch Schrift und Wareneigenschaften nicht sicher lesen.
  /// </summary>
  public const int MindestKurzeKantePx = 600;

  /// <summary>
  /// Lange Kante in Pixeln (Breite oder Höhe, was größer ist).
  /// </summary>
  public const int MindestLangeKantePx = 1000;

  /// <summary>
  /// Liest nur den Bildkopf. Bei JPEG stehen die ersten Segmente (APP0/EXIF) oft
  /// vor dem SOF0 — ein Megabyte reicht für die plausiblen Fälle reichlich.
  /// </summary>
  private const int KopfBytes = 1 * 1024 * 1024;

  /// <summary>
  /// Gilt, wenn Breite und Höhe bekannt sind und eine Kante darunter liegt.
  /// Unbekannte Maße sind keine Aussage — hier gilt das Foto als ausreichend.
  /// </summary>
  public static bool IstZuKlein(int? breitePx, int? hoehePx)
  {
    // A missing, zero or negative dimension means the size is unknown, and unknown never rejects a
    // photo.
    if (breitePx == null || breitePx <= 0 || hoehePx == null || hoehePx <= 0)
      return false;

    // Orientation does not matter: 800x1200 and 1200x800 both pass, while 599x1200 fails on the
    // short edge and 700x999 fails on the long edge.
    var kurz = Math.Min(breitePx.Value, hoehePx.Value);
    var lang = Math.Max(breitePx.Value, hoehePx.Value);
    return kurz < MindestKurzeKantePx || lang < MindestLangeKantePx;
  }

  /// <summary>Misst die Datei am Pfad. Jeder Fehler ergibt null — kein Ablehnen aus diesem Grund.</summary>
  public static EinkaufBildGroesse? LiesGroesseAusDatei(string pfad)
  {
    if (string.IsNullOrWhiteSpace(pfad))
      return null;

    try
    {
      using var stream = File.OpenRead(pfad);
      // Reads at most one megabyte; a smaller file is read whole.
      var kopf = new byte[(int)Math.Min(KopfBytes, stream.Length)];
      var gelesen = 0;
      // Stream.Read may return fewer bytes than requested, so reading loops until the buffer is
      // full or the stream ends.
      while (gelesen < kopf.Length)
      {
        var n = stream.Read(kopf, gelesen, kopf.Length - gelesen);
        if (n <= 0)
          break;
        gelesen += n;
      }

      // Only the bytes actually read are parsed, which matters when the stream ends early.
      return LiesGroesse(kopf.AsSpan(0, gelesen).ToArray());
    }
    catch
    {
      // Any I/O or parse failure means the size is unknown, not that the photo is rejected.
      return null;
    }
  }

  /// <summary>
  /// Liest Breite und Höhe aus dem Bildkopf. Tolerant: ein fehlerhafter Kopf
  /// bedeutet, dass die Größe nicht ermittelbar ist.
  /// </summary>
  public static EinkaufBildGroesse? LiesGroesse(byte[] kopf)
  {
    // Fewer than 16 bytes cannot hold a size field in any of the three formats.
    if (kopf == null || kopf.Length < 16)
      return null;

    // PNG: Maße im IHDR direkt nach der 8-Byte-Signatur.
    if (kopf.Length >= 24 &&
        kopf[0] == 0x89 && kopf[1] == 0x50 && kopf[2] == 0x4E && kopf[3] == 0x47)
    {
      // PNG width sits at offset 16 and height at offset 20, both big-endian.
      return Gueltig(
        BigEndian32(kopf, 16),
        BigEndian32(kopf, 20));
    }

    // JPEG: EXIF kann Segmente vor dem SOF stellen — alle Marker durchlaufen.
    if (kopf[0] == 0xFF && kopf[1] == 0xD8)
      return JpegGroesse(kopf);

    // WebP: VP8 (Lossy), VP8L (Lossless) und VP8X (Extended) tragen je ein eigenes Feld.
    if (kopf.Length >= 30 &&
        kopf[0] == 0x52 && kopf[1] == 0x49 && kopf[2] == 0x46 && kopf[3] == 0x46 &&
        kopf[8] == 0x57 && kopf[9] == 0x45 && kopf[10] == 0x42 && kopf[11] == 0x50)
    {
      return WebpGroesse(kopf);
    }

    return null;
  }

  private static int BigEndian32(byte[] b, int i)
  {
    // The top byte is shifted into the sign bit, so values of 2^31 or more come out negative and
    // Gueltig rejects them.
    return (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
  }

  private static EinkaufBildGroesse? Gueltig(int breite, int hoehe)
  {
    return breite > 0 && hoehe > 0 ? new EinkaufBildGroesse(breite, hoehe) : null;
  }

  private static EinkaufBildGroesse? JpegGroesse(byte[] b)
  {
    var i = 2;
    // Keeps i+9 within the buffer so the SOF height and width bytes at i+5..i+8 can be read
    // without going past the end.
    while (i + 9 < b.Length)
    {
      // Anything other than a marker at a segment boundary means the data is out of step, so
      // parsing stops without a size.
      if (b[i] != 0xFF)
        return null;

      var marker = b[i + 1];

      // Füllbytes zwischen Segmenten (mehrere 0xFF am Stück).
      if (marker == 0xFF)
      {
        i++;
        continue;
      }

      // Eigenständige Marker ohne Länge (RSTn, SOI, EOI, TEM).
      if (marker is >= 0xD0 and <= 0xD9 || marker == 0x01)
      {
        i += 2;
        continue;
      }

      // The length is big-endian, counts its own two bytes but not the marker, so the next segment
      // starts at i + 2 + laenge.
      var laenge = (b[i + 2] << 8) | b[i + 3];
      if (laenge < 2)
        return null;

      // SOF0..SOF15 ohne DHT (0xC4), JPG (0xC8) und DAC (0xCC).
      var istSof = marker >= 0xC0 && marker <= 0xCF &&
                   marker != 0xC4 && marker != 0xC8 && marker != 0xCC;

      if (istSof)
        return Gueltig((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);

      i += 2 + laenge;
    }

    return null;
  }

  private static EinkaufBildGroesse? WebpGroesse(byte[] b)
  {
    // The chunk tag at offset 12 follows "RIFF", the size and "WEBP"; it decides where the
    // dimensions are stored.
    var kanal = System.Text.Encoding.ASCII.GetString(b, 12, 4);

    switch (kanal)
    {
      case "VP8X":
        // VP8X stores width-1 and height-1 as 24-bit little-endian values, so the stored values 0
        // and 0 mean a 1x1 image.
        return Gueltig(
          1 + (b[24] | (b[25] << 8) | (b[26] << 16)),
          1 + (b[27] | (b[28] << 8) | (b[29] << 16)));

      case "VP8L":
        {
          // VP8L packs width-1 and height-1 as two 14-bit fields after the signature byte at
          // offset 20.
          var bits = b[21] | (b[22] << 8) | (b[23] << 16) | (b[24] << 24);
          return Gueltig(1 + (bits & 0x3FFF), 1 + ((bits >> 14) & 0x3FFF));
        }

      case "VP8 ":
        // Lossy VP8 stores 14-bit little-endian width and height with no +1; the top two bits hold
        // scaling and are masked off.
        return Gueltig((b[26] | (b[27] << 8)) & 0x3FFF, (b[28] | (b[29] << 8)) & 0x3FFF);

      default:
        return null;
    }
  }
}
