using BribeRio.SharedModels.Helper;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Ergebnis der Meldungsaufbereitung.
/// </summary>
public sealed class OssMeldungsErgebnis
{
    /// <summary>Kopf der Meldung — Entwurf oder einzureichend, je nach Aufruf.</summary>
    public OssReturn Meldung { get; init; } = new();

    /// <summary>Die zu Zeilen verdichteten Umsaetze.</summary>
    public IReadOnlyList<OssReturnLine> Zeilen { get; init; } = Array.Empty<OssReturnLine>();

    /// <summary>
    /// Umsaetze, die im Quartal in den Verkauf kamen, aber noch nicht
    /// geklaert sind — Pruefung, unsicher, Entwurf. Sie fehlen in der Meldung
    /// mit Absicht, muessen aber sichtbar bleiben: Die abgegebene Meldung
    /// soll keine falsche Vollstaendigkeit behaupten.
    /// </summary>
    public IReadOnlyList<OssAusgeschlosseneTransaktion> Ausgeschlossen { get; init; }
        = Array.Empty<OssAusgeschlosseneTransaktion>();
}

/// <summary>Ein Umsatz, der die Meldung nicht aufnehmen konnte — mit Grund.</summary>
public sealed class OssAusgeschlosseneTransaktion
{
    public long TransaktionId { get; init; }
    public string BelegNummer { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Grund { get; init; } = string.Empty;
}

/// <summary>
/// Zahllast und Erstattungssaldo.
///
/// Nur positive Salden zaehlen in den Zahlbetrag; negative stehen
/// getrennt als Erstattung.
/// </summary>
public sealed class OssZahlungsBerechnung
{
    public IReadOnlyList<OssZahlungsSaldo> Salden { get; init; } = Array.Empty<OssZahlungsSaldo>();
    public IReadOnlyList<OssZahlungsSaldo> Erstattungen { get; init; } = Array.Empty<OssZahlungsSaldo>();

    /// <summary>Zu zahlen — die Summe der positiven Salden.</summary>
    public decimal Zahlbetrag { get; init; }

    public static OssZahlungsBerechnung Aus(IEnumerable<OssReturnLine> zeilen)
    {
        // A null collection yields empty results. Lines without a consumption country are dropped
        // from every sum. Keys are trimmed and upper-cased, so " de" and "DE" form one country.
        var salden = (zeilen ?? Enumerable.Empty<OssReturnLine>())
            .Where(z => z is not null && !string.IsNullOrWhiteSpace(z.VerbrauchslandBop))
            .GroupBy(z => z.VerbrauchslandBop.Trim().ToUpperInvariant(), StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new OssZahlungsSaldo
            {
                Land  = g.Key,
                Saldo = Math.Round(g.Sum(z => z.SteuerbetragEur), 2, MidpointRounding.AwayFromZero),
            })
            .ToList();

        // Countries are not netted against each other. With DE 120.00 and AT -30.00, 120.00 is
        // payable and AT is listed with a 30.00 refund, not 90.00 net. A zero balance appears only
        // in Salden.
        return new OssZahlungsBerechnung
        {
            Salden        = salden,
            Zahlbetrag    = salden.Where(s => s.Saldo > 0).Sum(s => s.Saldo),
            Erstattungen  = salden.Where(s => s.Saldo < 0)
                                  .Select(s => new OssZahlungsSaldo { Land = s.Land, Saldo = -s.Saldo })
                                  .ToList(),
        };
    }
}

public sealed class OssZahlungsSaldo
{
    public string Land { get; init; } = string.Empty;
    public decimal Saldo { get; init; }
}

/// <summary>
/// Abgleich: Entspricht eine gespeicherte Meldung noch dem Ledger?
/// </summary>
public sealed class OssMeldungsAbgleich
{
    public bool IstAktuell { get; init; }

    public int UmsaetzeGespeichert { get; init; }
    public int UmsaetzeAktuell { get; init; }

    public decimal SteuerGespeichert { get; init; }
    public decimal SteuerAktuell { get; init; }

    public int AusgeschlossenGespeichert { get; init; }
    public int AusgeschlossenAktuell { get; init; }
}
