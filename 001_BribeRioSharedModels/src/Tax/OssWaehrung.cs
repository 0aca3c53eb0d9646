using System;
using BribeRio.SharedModels.Attributes;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Wechselkurs des Quartals, nach dem ein OSS/IOSS-Umsatz in Euro gemeldet wird.
///
/// Quartalsbezogen, nicht je Rechnung: massgeblich ist der EZB-Kurs zum
/// Quartalsende. Der Kurs steht gegen den Euro.
///
/// Der Kurs wird vor dem Import aufgeloest und mit `Kurs` und `KursDatum` auf der
/// Positionszeile gespeichert, zusammen mit dem umgerechneten Betrag. So bleibt die
/// Umrechnung spaeter pruefbar, ohne dass der Kurs erneut abgerufen werden muss.
/// </summary>
[Table("oss_wechselkurse")]
public class OssExchangeRate : BaseModel
{
    [PrimaryKey("id", shouldInsert: false)]
    public long Id { get; set; }

    [Column("jahr")]
    public int Jahr { get; set; }

    [Column("quartal")]
    public int Quartal { get; set; }

    [Column("waehrung")]
    public string Waehrung { get; set; } = string.Empty;

    /// <summary>1 EUR = Kurs <see cref="Waehrung"/></summary>
    [SqlDecimal(18, 6)]
    [Column("kurs")]
    public decimal Kurs { get; set; }

    [Column("kurs_datum")]
    public DateTime KursDatum { get; set; }

    [Column("quelle")]
    public string Quelle { get; set; } = "EZB";

    [Column("manuell_gesetzt")]
    public bool ManuellGesetzt { get; set; }

    /// <summary>Pflicht bei <see cref="ManuellGesetzt"/>: warum der EZB-Kurs nicht gilt.</summary>
    [Column("override_grund")]
    public string? OverrideGrund { get; set; }

    [Column("abgerufen_am")]
    public DateTime AbgerufenAm { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Ergebnis der Umrechnung eines Betrags in Meldewaehrung.
///
/// Ohne Kurs wird nicht 0 oder der Originalbetrag eingesetzt, sondern ein
/// Fehler: ein geschaetzter Kurs macht die Meldung falsch, ein fehlender
/// Eintrag zeigt dem Mandanten wenigstens, was zu tun ist.
/// </summary>
public sealed class OssUmrechnung
{
    public bool Erfolgreich { get; init; }
    public string Fehler { get; init; } = string.Empty;
    public string FehlerCode { get; init; } = string.Empty;

    public decimal Netto { get; init; }
    public decimal Ust { get; init; }

    /// <summary>
    /// For EUR pass-through, Kurs stays 1 and KursDatum stays null.
    /// </summary>
    public decimal Kurs { get; init; } = 1m;
    public DateTime? KursDatum { get; init; }
}

public static class OssWaehrungsUmrechner
{
    public const string Meldewaehrung = "EUR";

    /// <summary>
    /// Rechnet <paramref name="netto"/> und <paramref name="ust"/> von
    /// <paramref name="originalWaehrung"/> nach <see cref="Meldewaehrung"/>.
    ///
    /// <paramref name="kursSuche"/> liefert den fuer Waehrung und Quartal
    /// hinterlegten <see cref="OssExchangeRate"/> oder <c>null</c>.
    /// </summary>
    public static OssUmrechnung InMeldewaehrung(
        string? originalWaehrung,
        decimal netto,
        decimal ust,
        OssQuartal quartal,
        Func<string, OssQuartal, OssExchangeRate?> kursSuche)
    {
        // A null or blank currency is treated as EUR and returned unconverted. Matching ignores
        // case.
        var waehrung = (originalWaehrung ?? Meldewaehrung).Trim().ToUpperInvariant();
        if (waehrung.Length == 0)
        {
            waehrung = Meldewaehrung;
        }

        if (string.Equals(waehrung, Meldewaehrung, StringComparison.OrdinalIgnoreCase))
        {
            // EUR amounts are returned exactly as given, without rounding.
            return new OssUmrechnung { Erfolgreich = true, Netto = netto, Ust = ust };
        }

        // A null kursSuche is handled like a missing rate. Zero or negative rates are rejected
        // too, which also rules out division by zero.
        var kurs = kursSuche?.Invoke(waehrung, quartal);
        if (kurs == null || kurs.Kurs <= 0m)
        {
            return new OssUmrechnung
            {
                Erfolgreich = false,
                FehlerCode = "OSS_MISSING_EXCHANGE_RATE",
                Fehler =
                    $"Fuer {waehrung} ist kein Wechselkurs zum {quartal.KursStichtag:dd.MM.yyyy} "
                    + $"({quartal}) hinterlegt. Der Kurs wird nicht geschaetzt."
            };
        }

        // The rate is foreign units per euro, so amounts are divided. At 0.85 GBP, 100 GBP gives
        // 117.647..., which rounds to 117.65 EUR. Net and VAT are rounded separately to cents,
        // half away from zero, so their sum can be a cent off the converted gross.
        return new OssUmrechnung
        {
            Erfolgreich = true,
            Netto = Math.Round(netto / kurs.Kurs, 2, MidpointRounding.AwayFromZero),
            Ust = Math.Round(ust / kurs.Kurs, 2, MidpointRounding.AwayFromZero),
            Kurs = kurs.Kurs,
            KursDatum = kurs.KursDatum,
        };
    }
}
