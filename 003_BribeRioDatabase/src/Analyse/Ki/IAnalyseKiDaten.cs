/*
 * Read-only data source for the Ki analysis, covering customers, products, documents, revenue
 * figures, stock, shipments, purchase orders, mails and calendar events. Every lookup is
 * asynchronous and takes a CancellationToken. The SQL and customer-figure members have default
 * interface implementations: SqlAbfragenMoeglich reports false, SqlSchemaAsync returns an empty
 * list, and SqlAbfrageAsync and KundenKennzahlenAsync throw NotSupportedException. An
 * implementation therefore only needs to override those members where it supports them.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Kalender;
using BribeRio.SharedModels.Statistik;
using BribeRio.SharedModels.Versand;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Lesezugriff auf die Daten fuer die KI-Analyse, kein Schreibzugriff.
/// </summary>
public interface IAnalyseKiDaten
{
    /// <summary>
    /// The reference time comes from the implementation, so relative periods can be computed
    /// against it instead of the system clock.
    /// </summary>
    DateTime Jetzt { get; }
    AnalyseKiBerechtigungen Rechte { get; }

    Task<IReadOnlyList<Kunde>> KundenSuchenAsync(string suchbegriff, int max, CancellationToken ct);

    /// <summary>Die neuesten Kunden zuerst.</summary>
    Task<IReadOnlyList<Kunde>> NeuesteKundenAsync(int max, CancellationToken ct);
    Task<IReadOnlyList<Produkt>> ProdukteSuchenAsync(string suchbegriff, int max, CancellationToken ct);
    Task<Kunde?> KundeLadenAsync(int kundeId, CancellationToken ct);
    Task<IReadOnlyList<Dokument>> BelegeZuKundeAsync(int kundeId, CancellationToken ct);

    /// <summary>Belege im Zeitraum.</summary>
    Task<IReadOnlyList<Dokument>> BelegeImZeitraumAsync(DateTime von, DateTime bis, CancellationToken ct);

    Task<UmsatzKennzahlenDto?> UmsatzKennzahlenAsync(DateTime von, DateTime bis, CancellationToken ct);
    Task<IReadOnlyList<RevenuePeriodDto>> UmsatzProMonatAsync(DateTime von, DateTime bis, CancellationToken ct);
    Task<IReadOnlyList<TopCustomerDto>> TopKundenAsync(DateTime von, DateTime bis, int top, CancellationToken ct);
    Task<IReadOnlyList<TopProductDto>> TopProdukteAsync(DateTime von, DateTime bis, int top, CancellationToken ct);
    Task<IReadOnlyList<SalesFrequencyDto>> SlowMoverAsync(DateTime von, DateTime bis, int top, CancellationToken ct);

    /// <summary>Lagerbestaende.</summary>
    Task<IReadOnlyList<Lagerbestand>> LagerbestaendeAsync(CancellationToken ct);
    Task<IReadOnlyList<Shipment>> SendungenAsync(CancellationToken ct);
    Task<IReadOnlyList<ShipmentStatusHistorie>> SendungHistorieAsync(int shipmentId, CancellationToken ct);
    Task<IReadOnlyList<EinkaufBestellung>> EinkaufBestellungenAsync(CancellationToken ct);

    /// <summary>Eingehende Mails zu einem Kunden.</summary>
    Task<IReadOnlyList<EmailReceivedModel>> EmailsEingangZuKundeAsync(int kundeId, CancellationToken ct);
    /// <summary>Ausgehende Mails zu einem Kunden.</summary>
    Task<IReadOnlyList<EmailSendLogModel>> EmailsAusgangZuKundeAsync(int kundeId, CancellationToken ct);

    /// <summary>Stammdaten der eigenen Firma.</summary>
    Firma Firma { get; }

    Task<Dokument?> BelegLadenAsync(int belegId, CancellationToken ct);
    /// <summary>Positionen eines Belegs.</summary>
    Task<IReadOnlyList<DokumentPositionSnapshot>> BelegPositionenAsync(int belegId, CancellationToken ct);

    /// <summary>Neueste eingegangene Mails je Konto.</summary>
    Task<IReadOnlyList<EmailReceivedModel>> EmailsEingangNeuesteAsync(int maxJeKonto, CancellationToken ct);

    /// <summary>Stammdaten der Lagerorte.</summary>
    Task<IReadOnlyList<LagerOrt>> LagerOrteAsync(CancellationToken ct);

    /// <summary>Termine im Zeitraum.</summary>
    Task<IReadOnlyList<CalendarEventModel>> KalenderEventsAsync(DateTime von, DateTime bis, CancellationToken ct);

    /// <summary>
    /// This general query entry point takes a query, a view and a text that describes the filter,
    /// and returns a table. It has no default body, so every implementation must provide it.
    /// </summary>
    Task<AnalyseKiTabelle> DatenAbfrageAsync(AnalyseKiAbfrage abfrage, AnalyseKiAnsicht ansicht,
        string filterBeschreibung, CancellationToken ct);

    /// <summary>
    /// Unless these are overridden, an implementation reports no SQL support and names the tsql
    /// dialect.
    /// </summary>
    bool SqlAbfragenMoeglich => false;
    string SqlDialekt => "tsql";

    /// <summary>
    /// The default body is expression-bodied and not async, so the NotSupportedException is thrown
    /// at the call itself, not when the returned Task is awaited. With the defaults, checking
    /// SqlAbfragenMoeglich first avoids this exception.
    /// </summary>
    Task<AnalyseKiSqlErgebnis> SqlAbfrageAsync(string finalesSql, string filterBeschreibung,
        CancellationToken ct) => throw new NotSupportedException(
        "SQL-Abfragen sind in dieser Umgebung nicht verfuegbar.");

    /// <summary>
    /// The default returns a completed Task with an empty schema list instead of throwing, so
    /// asking for the schema succeeds even where SQL is unsupported.
    /// </summary>
    Task<IReadOnlyList<AnalyseKiSqlViewSchema>> SqlSchemaAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<AnalyseKiSqlViewSchema>>([]);

    /// <summary>
    /// As with SqlAbfrageAsync, without an override the NotSupportedException is thrown when the
    /// method is called, before any Task exists.
    /// </summary>
    Task<KundenKennzahlErgebnis> KundenKennzahlenAsync(IReadOnlyList<KundenKennzahlAnforderung> anforderungen,
        CancellationToken ct) => throw new NotSupportedException(
        "Kunden-Kennzahlen sind in dieser Umgebung nicht verfuegbar.");
}
