/*
 * Holds ledger data as plain settable properties: payment transactions, their allocations,
 * documents and receipts, plus a count and amount difference for old payments.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Buchhaltung;

public sealed class EuerLedgerDaten
{
    public bool LedgerVorhanden { get; set; }

    /// <summary>
    /// Each list starts empty rather than null.
    /// </summary>
    public List<PaymentTransaction> Vorgaenge { get; set; } = new();
    public List<PaymentAllocation> Zuordnungen { get; set; } = new();
    public List<Dokument> Dokumente { get; set; } = new();

    public int NichtUebernommeneAltzahlungen { get; set; }

    public decimal BetragsdifferenzAltNeu { get; set; }

    public List<BelegModel> Belege { get; set; } = new();
}
