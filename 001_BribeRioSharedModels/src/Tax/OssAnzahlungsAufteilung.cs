/*
 * Holds the result of splitting one transaction's down payments into OSS lines, and the final
 * remainder after those down payments are deducted from the supply. OssAnzahlungsAufteilung
 * carries the rate, consumption country, lines, findings and the Blockiert and NichtOss flags.
 * OssSchlussRest keeps the supply and down-payment amounts apart and derives the remaining net and
 * VAT as their difference. All properties are init-only, so each instance is filled once when it
 * is created.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Eine Anzahlungszeile.
/// </summary>
public sealed class OssAnzahlungsZeile
{
    public ZahlungseingangModel Zahlung { get; init; } = new();

    public decimal Netto { get; init; }

    public decimal Ust { get; init; }

    /// <summary>
    /// Brutto is computed on every read and is not stored.
    /// </summary>
    public decimal Brutto => Netto + Ust;

    /// <summary>
    /// Rückgewährungen liegen als NEGATIVE Zeilen vor.
    /// </summary>
    public bool IstRueckgewaehr => Netto < 0 || (Netto == 0 && Ust < 0);
}

/// <summary>
/// Die Anzahlungen einer einzelnen Transaktion, aufgeteilt in Zeilen.
/// </summary>
public sealed class OssAnzahlungsAufteilung
{
    public DocumentTaxSnapshot Entscheidung { get; init; } = null!;

    public decimal Satz { get; init; }

    public string Verbrauchsland { get; init; }

    public IReadOnlyList<OssAnzahlungsZeile> Zeilen { get; init; } = Array.Empty<OssAnzahlungsZeile>();

    public IReadOnlyList<OssPruefBefund> Befunde { get; init; } = Array.Empty<OssPruefBefund>();

    public bool Blockiert { get; init; }

    public bool NichtOss { get; init; }
}

/// <summary>
/// Der Schluss-Rest: Leistung abzüglich der Anzahlungen.
/// </summary>
public sealed class OssSchlussRest
{
    public DocumentTaxSnapshot Entscheidung { get; init; } = null!;

    public decimal Satz { get; init; }

    /// <summary>
    /// PositionNr is recomputed from Satz on every read and is never set directly.
    /// </summary>
    public int PositionNr => OssBelegPositionen.SatzSchluessel(Satz);

    public decimal LeistungNetto { get; init; }

    public decimal LeistungUst { get; init; }

    public decimal AnzahlungNetto { get; init; }

    public decimal AnzahlungUst { get; init; }

    /// <summary>
    /// For example, LeistungNetto 1000 minus AnzahlungNetto 400 gives Netto 600. The result is
    /// negative when the down payments exceed the supply.
    /// </summary>
    public decimal Netto => LeistungNetto - AnzahlungNetto;

    public decimal Ust => LeistungUst - AnzahlungUst;

    public IReadOnlyList<OssPruefBefund> Befunde { get; init; } = Array.Empty<OssPruefBefund>();

    public bool Blockiert { get; init; }

    public bool NichtOss { get; init; }
}
