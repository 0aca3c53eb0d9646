using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Calculation;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Das Ergebnis der Ableitung aus der gespeicherten Belegrechnung.
/// </summary>
public sealed class OssBelegAbbildung
{
    /// <summary>Die positionsweisen Zeilen, OSS-Art, einen je Steuersatz des Beleges.</summary>
    public IReadOnlyList<OssBelegDaten> Positionen { get; init; } = Array.Empty<OssBelegDaten>();

    /// <summary>Befunde, bei denen der Beleg NICHT erfasst werden kann.</summary>
    public IReadOnlyList<OssPruefBefund> Befunde { get; init; } = Array.Empty<OssPruefBefund>();

    /// <summary>
    /// <c>true</c> nur, wenn es zu erfassen gibt <i>und</i> nichts im Wege steht.
    /// Das Paar ist Absicht: ein leeres Ergebnis ohne Befund bedeutet "nicht OSS-relevant",
    /// ein nicht erfassbares mit Befund "hier muss jemand hinsehen".
    /// </summary>
    public bool Erfassbar => Positionen.Count > 0 && Befunde.Count == 0;
}

/// <summary>
/// Leitet aus einer gespeicherten Belegrechnung die OSS-Aufzeichnungen ab.
///
/// Warum das Pakethelfer-Ergebnis (<see cref="InvoiceCalculationSnapshot.TaxBreakdown"/>)
/// die Quelle ist und kein Recompute: das Paket hat es berechnet, ein zweites
/// Berechnen gaebe bei pro-Position-Kopf-Rundung <i>denselben</i> Ausweis, bei
/// kuenftigen Rundungsaenderungen aber nicht mehr. Abgelegte Ergebnisse ausweisen,
/// nichts neu ableiten.
/// </summary>
public static class OssBelegPositionen
{
    /// <summary>Versand ohne Zuordnung zu einem Steuersatz.</summary>
    public const string CodeVersandNichtZugeordnet = "OSS_SHIPPING_NOT_ALLOCATED";

    /// <summary>Zwei Steuersaetze ergeben denselben 0,01-Prozent-Schluessel.</summary>
    public const string CodeSatzKollision = "OSS_RATE_KEY_COLLISION";

    /// <summary>
    /// Der Beleg fuehrt mehrere Steuersaetze, ein Ledger-Eintrag traegt aber nur den
    /// dokumentweiten Satz der Steuerentscheidung. Die Meldezeilen wuerden zu einer
    /// Zeile mit falschem Steuerbetrag verschmelzen.
    /// </summary>
    public const string CodeSatzUneindeutig = "OSS_LEDGER_RATE_AMBIGUOUS";

    /// <summary>Steuerwirksame Belegarten.</summary>
    public static readonly IReadOnlyList<string> SteuerwirksameBelegarten = new[] { "Rechnung" };

    /// <summary>
    /// Belege, die Umsatz <i>zurueck</i>nehmen.
    /// </summary>
    public static readonly IReadOnlyList<string> MinderndeBelegarten =
        new[] { "Gutschrift", "Stornorechnung", "Rechnungskorrektur" };

    /// <summary>
    /// Only the exact type "Rechnung" counts, ignoring case and outer spaces, so credit notes are
    /// not taxable here.
    /// </summary>
    public static bool IstSteuerwirksam(string? belegart)
        => !string.IsNullOrWhiteSpace(belegart)
           && SteuerwirksameBelegarten.Contains(belegart.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This list is separate from the taxable types, so Aus produces no lines for these types.
    /// </summary>
    public static bool IstMindernd(string? belegart)
        => !string.IsNullOrWhiteSpace(belegart)
           && MinderndeBelegarten.Contains(belegart.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Leitet die Zeilen ab.
    /// </summary>
    /// <param name="firmaId">Mandant.</param>
    /// <param name="belegart">Steuerwirksame Art (<see cref="SteuerwirksameBelegarten"/>).</param>
    /// <param name="belegNummer">Der konkrete Belegschluessel.</param>
    /// <param name="belegdatum">Belegdatum.</param>
    /// <param name="dokumentId">Beleg im archivierten Rechnungsdokument (<c>Documents</c>).</param>
    /// <param name="berechnung">Das gespeicherte Ergebnis des Pakethelfers.</param>
    /// <param name="waehrung">Belegwaehrung.</param>
    /// <param name="erstelltVon">Erfassender Benutzer.</param>
    /// <param name="rechnungVorhanden">Ob zum Beleg eine Rechnung vorliegt.</param>
    public static OssBelegAbbildung Aus(
        int firmaId,
        string belegart,
        string belegNummer,
        DateTime belegdatum,
        int? dokumentId,
        InvoiceCalculationSnapshot? berechnung,
        string waehrung = "EUR",
        string? erstelltVon = null,
        bool rechnungVorhanden = true)
        => IstSteuerwirksam(belegart)
            ? Abbilden(firmaId, belegart, belegNummer, belegdatum, dokumentId, berechnung, waehrung, erstelltVon, rechnungVorhanden)
            : new OssBelegAbbildung();

    /// <summary>
    /// Dieselbe Ableitung für Belege, die Umsatz mindern (<see cref="MinderndeBelegarten"/>);
    /// andere Belegarten erzeugen nichts.
    /// </summary>
    public static OssBelegAbbildung AusMinderung(
        int firmaId,
        string belegart,
        string belegNummer,
        DateTime belegdatum,
        int? dokumentId,
        InvoiceCalculationSnapshot? berechnung,
        string waehrung = "EUR",
        string? erstelltVon = null)
        => IstMindernd(belegart)
            ? Abbilden(firmaId, belegart, belegNummer, belegdatum, dokumentId, berechnung, waehrung, erstelltVon, true)
            : new OssBelegAbbildung();

    private static OssBelegAbbildung Abbilden(
        int firmaId,
        string belegart,
        string belegNummer,
        DateTime belegdatum,
        int? dokumentId,
        InvoiceCalculationSnapshot? berechnung,
        string waehrung,
        string? erstelltVon,
        bool rechnungVorhanden)
    {

        // A missing or empty breakdown returns an empty result with no finding, which means "not
        // OSS-relevant".
        var bloecke = berechnung?.TaxBreakdown;
        if (bloecke == null || bloecke.Count == 0)
            return new OssBelegAbbildung();

        // Without a receipt number there is no key, so nothing is captured and no finding is
        // raised.
        var nummer = (belegNummer ?? string.Empty).Trim();
        if (nummer.Length == 0)
            return new OssBelegAbbildung();
        // The trimmed type is stored, so the lookup key matches however the caller spaced it.
        var art = belegart.Trim();

        // --- Der Versand darf nicht stillschweigend wegfallen ---------
        // Ein Versandbetrag steht in keinem Steuersatz-Block und laesst sich keinem
        // Satz zuordnen. Statt den Umsatz zu niedrig zu melden, wird der Beleg nicht
        // erfasst.
        if (berechnung!.VersandkostenInput != 0m)
            return new OssBelegAbbildung
            {
                Befunde = new[]
                {
                    new OssPruefBefund
                    {
                        // Any nonzero shipping amount, including a negative one, blocks the whole
                        // receipt.
                        Schwere = OssPruefSchwere.Fehler,
                        Code = CodeVersandNichtZugeordnet,
                        Meldung =
                            $"{art} {nummer}: Der Versandbetrag von {berechnung.VersandkostenInput:0.00} ist in der gespeicherten " +
                            "Belegrechnung nicht enthalten und laesst sich keinem Steuersatz zuordnen. Bei einem Fernverkauf gehoert er " +
                            "zur Bemessungsgrundlage -- der Umsatz wird deshalb nicht erfasst, statt zu niedrig gemeldet zu werden."
                    }
                },
            };

        // Ein Ledger-Eintrag traegt den dokumentweiten Satz der Steuerentscheidung.
        // Fuehrt der Beleg mehrere Saetze, werden die Bloecke nicht verschmolzen,
        // sondern der Beleg wird nicht erfasst.
        var bloeckeMitWert = bloecke
            .Where(b => b != null && (b.TotalNetAmount != 0m || b.TotalVatAmount != 0m))
            .ToList();
        // Blocks with zero net and zero tax are left out, so an empty block at another rate does
        // not count as a second rate.
        var saetze = bloeckeMitWert.Select(b => b.TaxRate).Distinct().ToList();

        // Two or more rates with a value block the receipt, since the ledger carries only one rate
        // per document.
        if (saetze.Count > 1)
            return new OssBelegAbbildung
            {
                Befunde = new[]
                {
                    new OssPruefBefund
                    {
                        // The rates are listed in ascending order, e.g. "7 %, 19 %".
                        Schwere = OssPruefSchwere.Fehler,
                        Code = CodeSatzUneindeutig,
                        Meldung =
                            $"{art} {nummer}: Der Beleg fuehrt mehrere Steuersaetze " +
                            $"({string.Join(", ", saetze.OrderBy(s => s).Select(s => $"{s:0.##} %"))}). " +
                            "Ein Ledger-Eintrag traegt aber den dokumentweiten Satz der Steuerentscheidung -- " +
                            "die Meldezeilen wuerden zu einer Zeile mit falschem Steuerbetrag verschmelzen. " +
                            "Der Umsatz wird deshalb nicht erfasst."
                    }
                },
            };

        // Ordering by rate keeps the line numbers stable from one run to the next.
        var positionen = bloecke
            .Where(b => b != null && (b.TotalNetAmount != 0m || b.TotalVatAmount != 0m))
            .OrderBy(b => b.TaxRate)
            .Select(b =>
            {
                // The rate key becomes the line number, e.g. 19 % gives line 1900.
                var schluessel = SatzSchluessel(b.TaxRate);
                // Each line has quantity 1 and carries the block totals as they were stored, with
                // nothing recalculated.
                return new OssBelegDaten
                {
                    FirmaId = firmaId,
                    BelegTyp = art,
                    BelegNummer = nummer,
                    PositionNr = schluessel,
                    DokumentId = dokumentId,
                    Quelle = "Dokument",
                    QuelleId = dokumentId?.ToString(),
                    Belegdatum = belegdatum,
                    Beschreibung = $"{art} {nummer}, Steuersatz {b.TaxRate:0.##} %",
                    Menge = 1m,
                    Waehrung = string.IsNullOrWhiteSpace(waehrung) ? "EUR" : waehrung.Trim(),
                    Netto = b.TotalNetAmount,
                    Ust = b.TotalVatAmount,
                    Brutto = b.TotalGrossAmount,
                    RechnungVorhanden = rechnungVorhanden,
                    ErstelltVon = erstelltVon,
                };
            })
            .ToList();

        // Zwei Bloecke mit demselben Schluessel waeren stillschweigend
        // "bereits erfasst" -- nicht hinnehmbar.
        var dubletten = positionen.GroupBy(p => p.PositionNr).Where(g => g.Count() > 1).ToList();
        // Any collision blocks the whole receipt, not just the duplicate block.
        if (dubletten.Count > 0)
            return new OssBelegAbbildung
            {
                Befunde = new[]
                {
                    new OssPruefBefund
                    {
                        // Rates outside 0 to 100 all map to key 0, so they collide with each other
                        // and with 0 %.
                        Schwere = OssPruefSchwere.Fehler,
                        Code = CodeSatzKollision,
                        Meldung =
                            $"{art} {nummer}: Zwei Steuersatz-Bloecke ergeben denselben Schluessel. Der Beleg wird " +
                            "nicht erfasst, weil sonst ein Block stillschweigend als bereits erfasst gaelte."
                    }
                },
            };

        // An empty result with no finding here means every block was zero.
        return new OssBelegAbbildung { Positionen = positionen };
    }

    /// <summary>
    /// Der 0,01-Prozent-Schluessel eines Satzes (Schluessel, kein
    /// Fliesskommawert). 19 % &rarr; 1900, 7 % &rarr; 700, 0 % &rarr; 0.
    /// </summary>
    public static int SatzSchluessel(decimal satz)
    {
        // Out-of-range rates give 0 instead of throwing.
        if (satz < 0m || satz > 100m) return 0;
        // Rundung vor der Skalierung: 18,9999999 soll nicht wegkippen.
        return (int)Math.Round(satz * 100m, 0, MidpointRounding.AwayFromZero);
    }
}
