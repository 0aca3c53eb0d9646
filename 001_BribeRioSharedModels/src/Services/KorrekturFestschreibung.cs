using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Vorgaengerbeleg einer Korrektur.
/// </summary>
public sealed record KorrekturVorgaengerBeleg(
    int DokumentId,
    int Nr,
    DateTime? Datum);

/// <summary>Ausgangsbetrag, bisherige Korrekturen und wirksame Vorgaengerbelege.</summary>
public sealed record KorrekturLageUnterSperre(
    decimal OriginalBrutto,
    decimal BisherigeKorrekturen,
    IReadOnlyList<KorrekturVorgaengerBeleg> WirksameKorrekturen);

/// <summary>
/// Festgeschriebene Betraege und Vorgaengernummern einer Rechnungskorrektur.
/// </summary>
public sealed record KorrekturFestschreibung
{
    /// <summary>
    /// Korrekturversion.
    /// </summary>
    public const string Version = "7";

    public KorrekturFestschreibung(
        decimal UrspruenglicherRechnungsbetrag,
        decimal BisherigeKorrekturen,
        IReadOnlyList<string> BisherigeKorrekturNummern,
        decimal NeuerRechnungsbetrag)
    {
        this.UrspruenglicherRechnungsbetrag = UrspruenglicherRechnungsbetrag;
        this.BisherigeKorrekturen = BisherigeKorrekturen;
        this.BisherigeKorrekturNummern = BisherigeKorrekturNummern;
        this.NeuerRechnungsbetrag = NeuerRechnungsbetrag;
    }

    /// <summary>
    /// Der Rechnungsbetrag der urspruenglichen Rechnung.
    /// </summary>
    public decimal UrspruenglicherRechnungsbetrag { get; init; }

    /// <summary>
    /// Summe der bisher wirksamen Korrekturen.
    /// </summary>
    public decimal BisherigeKorrekturen { get; init; }

    public IReadOnlyList<string> BisherigeKorrekturNummern { get; init; }

    public decimal NeuerRechnungsbetrag { get; init; }

    /// <summary>
    /// Derived rather than stored, so it always matches the three stored amounts. Example: original
    /// 1000.00, earlier corrections -100.00, new amount 850.00 gives -50.00 for this correction.
    /// </summary>
    public decimal DieseKorrektur =>
        NeuerRechnungsbetrag - UrspruenglicherRechnungsbetrag - BisherigeKorrekturen;

    /// <summary>
    /// Traegt Version, Betraege und Korrekturnummern in die Metadaten ein.
    /// </summary>
    public void SchreibeIn(RechnungskorrekturMetadata metadaten)
    {
        if (metadaten is null)
        {
            throw new ArgumentNullException(nameof(metadaten));
        }

        metadaten.Version = Version;
        metadaten.UrspruenglicherRechnungsbetrag = UrspruenglicherRechnungsbetrag;
        metadaten.BisherigeKorrekturen = BisherigeKorrekturen;
        // ToList gives the metadata its own list instance.
        metadaten.BisherigeKorrekturNummern = BisherigeKorrekturNummern.ToList();
        metadaten.NeuerRechnungsbetrag = NeuerRechnungsbetrag;
    }

    /// <summary>
    /// Liest die Festschreibung aus den Metadaten; <c>null</c>, wenn urspruenglicher oder neuer
    /// Rechnungsbetrag fehlt.
    /// </summary>
    public static KorrekturFestschreibung? Aus(RechnungskorrekturMetadata? metadaten)
    {
        // Only the two amounts are required. A missing earlier sum reads as 0 and missing numbers
        // as an empty list.
        if (metadaten?.UrspruenglicherRechnungsbetrag is not decimal urspruenglicher
            || metadaten.NeuerRechnungsbetrag is not decimal nachher)
        {
            return null;
        }

        return new KorrekturFestschreibung(
            urspruenglicher,
            metadaten.BisherigeKorrekturen ?? 0m,
            (IReadOnlyList<string>?)metadaten.BisherigeKorrekturNummern ?? Array.Empty<string>(),
            nachher);
    }

    public void Deconstruct(
        out decimal UrspruenglicherRechnungsbetrag,
        out decimal BisherigeKorrekturen,
        out IReadOnlyList<string> BisherigeKorrekturNummern,
        out decimal NeuerRechnungsbetrag)
    {
        UrspruenglicherRechnungsbetrag = this.UrspruenglicherRechnungsbetrag;
        BisherigeKorrekturen = this.BisherigeKorrekturen;
        BisherigeKorrekturNummern = this.BisherigeKorrekturNummern;
        NeuerRechnungsbetrag = this.NeuerRechnungsbetrag;
    }
}

/// <summary>
/// Wirksame Korrekturen aus den Zahlungsbuchungen einer Position.
///
/// Korrekturbuchungen tragen die Zahlungsart "Rechnungskorrektur" und einen Schluessel
/// REKO:<i>Id</i> bzw. REKOSTORNO:<i>Id</i>; eine Storno-Buchung hebt die Korrektur mit derselben
/// Id auf.
/// </summary>
public static class KorrekturFestschreibungRechner
{
    private const string RekoPraefix = "REKO:";
    private const string StornoPraefix = "REKOSTORNO:";

    /// <summary>
    /// Summe der Korrekturbuchungen einer Position ohne die Buchungen der angegebenen Korrektur
    /// (null = keine ausgenommen).
    /// </summary>
    public static decimal Summe(IEnumerable<ZahlungseingangModel>? zahlungen, int? eigeneKorrekturId)
    {
        // Reversal bookings of other corrections are summed with their own amounts here, not
        // filtered out as in WirksameKorrekturIds.
        return Korrekturbuchungen(zahlungen)
            .Where(z => !GehoertZu(z.ExternalReferenceKey, eigeneKorrekturId))
            .Sum(z => z.Betrag);
    }

    /// <summary>
    /// Ids aller R-Korrekturen, die an der Position wirksam sind; ohne die der angegebenen und ohne die
    /// durch eine Storno-Buchung aufgehobenen.
    /// </summary>
    public static IReadOnlyList<int> WirksameKorrekturIds(IEnumerable<ZahlungseingangModel>? zahlungen, int? eigeneKorrekturId)
    {
        var buchungen = Korrekturbuchungen(zahlungen).ToList();
        // Reversals are collected from all correction bookings first, so a correction is dropped
        // whatever the order of its booking and its reversal.
        var aufgehoben = new HashSet<int>(buchungen
            .Select(z => Id(z.ExternalReferenceKey, StornoPraefix))
            .Where(id => id.HasValue)
            .Select(id => id!.Value));

        // Distinct keeps the first occurrence, so ids come back in booking order.
        return buchungen
            .Select(z => Id(z.ExternalReferenceKey, RekoPraefix))
            .Where(id => id is not null && id != eigeneKorrekturId && !aufgehoben.Contains(id!.Value))
            .Select(id => id!.Value)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Bildet die Festschreibung aus gerundetem Originalbetrag, gerundeten bisherigen Korrekturen,
    /// den gedruckten Nummern und dieser Korrektur.
    /// </summary>
    public static KorrekturFestschreibung Erzeuge(
        decimal originalBrutto,
        decimal bisherigeKorrekturen,
        IEnumerable<string>? nummernGedruckt,
        decimal dieseKorrektur)
    {
        var urspruenglich = Runde(originalBrutto);
        var vorher = Runde(bisherigeKorrekturen);

        // The new amount is built from the already rounded original and earlier sum, so
        // DieseKorrektur read back from the result equals the rounded correction. Example:
        // 1000.005 becomes 1000.01, -100.004 becomes -100.00, and with -50 the new amount is
        // 850.01.
        return new KorrekturFestschreibung(
            urspruenglich,
            vorher,
            (nummernGedruckt ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList(),
            Runde(urspruenglich + vorher + dieseKorrektur));
    }

    /// <summary>
    /// Korrekturnummern als Text: bis zu zwei Nummern direkt, bei mehr die ersten zwei und die
    /// Vorlage mit der Anzahl der weiteren.
    /// </summary>
    public static string NummernText(IReadOnlyList<string>? nummern, string undWeitereVorlage, System.IFormatProvider kultur)
    {
        var liste = (nummern ?? Array.Empty<string>()).ToList();
        // With ["R1","R2","R3","R4"] and the template "and {0} more", the result is "R1, R2 and 2
        // more". An empty or null list yields an empty string.
        return liste.Count <= 2
            ? string.Join(", ", liste)
            : string.Join(", ", liste.Take(2)) + " " + string.Format(kultur, undWeitereVorlage, liste.Count - 2);
    }

    /// <summary>
    /// Null entries are skipped, and the payment type is compared trimmed and case-insensitively.
    /// </summary>
    private static IEnumerable<ZahlungseingangModel> Korrekturbuchungen(IEnumerable<ZahlungseingangModel>? zahlungen)
        => (zahlungen ?? Enumerable.Empty<ZahlungseingangModel>())
            .Where(z => z is not null && string.Equals(z.Zahlungsart?.Trim(), "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null id matches no booking, so nothing is excluded.
    /// </summary>
    private static bool GehoertZu(string? schluessel, int? korrekturId)
        => korrekturId is int id && (Id(schluessel, RekoPraefix) == id || Id(schluessel, StornoPraefix) == id);

    private static int? Id(string? schluessel, string praefix)
    {
        // The prefix check is ordinal and case-sensitive. "REKOSTORNO:" does not start with
        // "REKO:", so each key matches at most one prefix.
        if (string.IsNullOrEmpty(schluessel) || !schluessel.StartsWith(praefix, StringComparison.Ordinal))
        {
            return null;
        }

        // Only the digits up to the first colon after the prefix count, so "REKO:12:x" yields 12.
        // Zero, negative or non-numeric ids yield null and the booking is ignored.
        return int.TryParse(schluessel[praefix.Length..].Split(':')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0
            ? id
            : null;
    }

    private static decimal Runde(decimal wert) => decimal.Round(wert, 2, MidpointRounding.AwayFromZero);
}
