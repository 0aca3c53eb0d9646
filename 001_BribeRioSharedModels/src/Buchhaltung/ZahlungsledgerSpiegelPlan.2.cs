using BribeRio.SharedModels.Tax;

namespace BribeRio.SharedModels.Buchhaltung;

/// <summary>
/// Plan für die rückwirkende Erfassung einer Altzahlung: was genau auf die
/// Zahlungsseite geschrieben werden soll — ohne zugleich eine Datenbank zu
/// berühren.
/// </summary>
/// <remarks>
/// Der Plan ist der Vertrag zwischen Spiegel-Logik und Zahlungsseiten-Schreiber;
/// diese Hälfte kennt keine Datenbank.
/// </remarks>
public sealed class ZahlungsledgerSpiegelPlan
{
    /// <summary>Zahlung im Altbestand; Basis ist dessen Spalte <c>id</c>.</summary>
    public int AltZahlungId { get; init; }

    /// <summary>FK <c>firmen.id</c> der importierenden Firma (V9) — firmengebunden.</summary>
    public int FirmaId { get; init; }

    /// <summary>Übernehmender Benutzer; null, wenn die Altzahlung keinen trägt.</summary>
    public Guid? UserId { get; init; }

    /// <summary>Feste Zuordnung zu einem Dokument — hat Vorrang vor Beleg (V7).</summary>
    public int? DokumentId { get; init; }

    /// <summary>Feste Zuordnung zu einem Eingangsbeleg — nur ohne Dokumentbezug (V7).</summary>
    public int? BelegId { get; init; }

    /// <summary>Altlasten sind nie Gebühren (F2001).</summary>
    public PaymentAllocationType Typ { get; init; } = PaymentAllocationType.Zahlung;

    /// <summary>Der Zahlbetrag der Altzahlung mit seinem Vorzeichen (F2002).</summary>
    public decimal Betrag { get; init; }

    public PaymentDirection Richtung { get; init; }

    // Datumsgüte (H9): ein ungesetztes Altdatum ergibt kein Datum.
    public DateTime? Buchungsdatum { get; init; }
    public DateTime? Wertstellungsdatum { get; init; }
    // Buchungstag und Valutatag eines Altsatzes sind dasselbe gesicherte Datum.
    public DatumsGuete DatumsGuete { get; init; }

    public PaymentTransactionStatus Status { get; init; }

    /// <summary>Quelle, unter der die Altsätze auffindbar und eindeutig bleiben (F2202).</summary>
    public PaymentSource Quelle { get; init; } = PaymentSource.Altledgerspiegel;

    public string? Verwendungszweck { get; init; }

    /// <summary>Mit Beleg- oder Dokumentbezug (V7).</summary>
    public bool IstSpiegelbar { get; init; }

    /// <summary>Aus welchem Grund der Bezug zu fehlen scheint (zur Sichtung).</summary>
    public string Grund { get; init; } = string.Empty;

    /// <summary>
    /// Leitet den Plan aus einem Altsatz ab.
    /// </summary>
    /// <remarks>
    /// Bezug über den Dokumentbezug geht vor (V7). Liegt weder dokument_id noch
    /// eingangbuch_id vor, fehlt die Zuordnung; der Plan bleibt ohne Bezug. Ohne
    /// gesetztes Zahlungsdatum bleiben beide Daten leer und die Güte unbekannt.
    /// </remarks>
    public static ZahlungsledgerSpiegelPlan Aus(ZahlungseingangModel alt)
    {
        // Both dates are copied from the single old Zahlungsdatum, so booking day and valuta day
        // never differ here.
        if (alt is null) throw new ArgumentNullException(nameof(alt));

        // Ids of 0 or less count as unset; a document link makes any receipt link be ignored.
        int? dokumentId = alt.DokumentId > 0 ? alt.DokumentId : null;
        int? belegId = dokumentId == null && alt.EingangbuchId > 0
            ? alt.EingangbuchId
            : null;

        // Without a set date the plan gets quality Unbekannt, which later makes Wirksamkeitsdatum
        // return null.
        var datum = TaxDatum.IstGesetzt(alt.Zahlungsdatum);

        return new ZahlungsledgerSpiegelPlan
        {
            AltZahlungId = alt.Id,
            FirmaId = alt.FirmaId,
            UserId = alt.UserId == Guid.Empty ? null : alt.UserId,
            DokumentId = dokumentId,
            BelegId = belegId,
            Typ = TypAus(alt.Zahlungsart),
            Betrag = alt.Betrag,
            Richtung = RichtungAus(belegId, alt.Betrag),
            Buchungsdatum = datum ? alt.Zahlungsdatum : null,
            Wertstellungsdatum = datum ? alt.Zahlungsdatum : null,
            DatumsGuete = datum ? DatumsGuete.Gesichert : DatumsGuete.Unbekannt,
            Status = datum ? PaymentTransactionStatus.Aufgenommen : PaymentTransactionStatus.Erkannt,
            Quelle = PaymentSource.Altledgerspiegel,
            Verwendungszweck = alt.Zahlungsart,
            IstSpiegelbar = dokumentId != null || belegId != null,
            Grund = dokumentId != null || belegId != null
                ? string.Empty
                : "keine Zuordnung: weder dokument_id noch eingangbuch_id gesetzt",
        };
    }

    /// <summary>
    /// Der Typ einer Altzahlung nach ihrer Zahlungsart.
    /// </summary>
    /// <example>
    /// "Rechnungskorrektur" und "Verrechnung" mindern die Forderung,
    /// "Guthaben-Rückzahlung" ist eine Rückzahlung; alles andere, auch eine leere
    /// Art, ist eine <see cref="PaymentAllocationType.Zahlung"/>.
    /// </example>
    private static PaymentAllocationType TypAus(string? zahlungsart)
    {
        // Comparison ignores surrounding spaces and letter case; a null or blank art becomes
        // Zahlung.
        var wert = zahlungsart?.Trim();
        if (string.IsNullOrEmpty(wert))
            return PaymentAllocationType.Zahlung;

        if (string.Equals(wert, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase)
            || string.Equals(wert, "Verrechnung", StringComparison.OrdinalIgnoreCase))
            return PaymentAllocationType.Forderungsminderung;

        if (string.Equals(wert, "Guthaben-Rückzahlung", StringComparison.OrdinalIgnoreCase))
            return PaymentAllocationType.Rueckzahlung;

        return PaymentAllocationType.Zahlung;
    }

    /// <summary>
    /// A receipt link means outgoing, otherwise incoming; a negative amount flips it, so -20 on a
    /// receipt is Eingang.
    /// </summary>
    private static PaymentDirection RichtungAus(int? belegId, decimal betrag)
    {
        var richtung = belegId != null ? PaymentDirection.Ausgang : PaymentDirection.Eingang;
        if (betrag < 0)
            return richtung == PaymentDirection.Eingang ? PaymentDirection.Ausgang : PaymentDirection.Eingang;
        return richtung;
    }
}
