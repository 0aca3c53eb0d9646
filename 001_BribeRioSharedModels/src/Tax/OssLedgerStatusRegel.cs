namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Pruefung eines Statuswechsels im OSS-Ledger.
///
/// Die Regel gehoert nicht in den Aufrufer. Die Datenbankabfrage bleibt bewusst
/// getrennt, weil der Aufrufer den aktuellen Status erst neu laden muss —
/// einen Wert aus dem Speicher zu vertrauen, laesst einen gleichzeitigen
/// Schreiber im falschen Zustand anhalten.
/// </summary>
public sealed class OssLedgerStatusPruefung
{
    public bool Erlaubt { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Grund { get; init; } = string.Empty;

    public static OssLedgerStatusPruefung Ok() => new() { Erlaubt = true };
}

public static class OssLedgerStatusRegel
{
    public const string CodeGemeldetUnveraenderlich = "OSS_LEDGER_ALREADY_REPORTED";
    public const string CodeBerichtigtUnveraenderlich = "OSS_LEDGER_ALREADY_CORRECTED";
    public const string CodeUnzulaessig = "OSS_LEDGER_INVALID_TRANSITION";
    public const string CodeKeinPrueffall = "OSS_LEDGER_NOT_UNDER_REVIEW";

    /// <summary>
    /// Erlaubte Wechsel. Ein gemeldeter Umsatz kann nur noch berichtigt werden;
    /// ein berichtigter Umsatz wird nicht mehr veraendert.
    /// </summary>
    private static readonly Dictionary<OssTransactionStatus, OssTransactionStatus[]> Erlaubt = new()
    {
        [OssTransactionStatus.Offen]     = new[]
        {
            OssTransactionStatus.InMeldung,
            OssTransactionStatus.Pruefung,
        },
        [OssTransactionStatus.InMeldung] = new[]
        {
            OssTransactionStatus.Gemeldet,
            OssTransactionStatus.Offen,     // aus der Meldung genommen
            OssTransactionStatus.Pruefung,
        },
        [OssTransactionStatus.Pruefung]  = new[] { OssTransactionStatus.Offen },
        [OssTransactionStatus.Gemeldet]  = new[] { OssTransactionStatus.Berichtigt },
        [OssTransactionStatus.Berichtigt] = Array.Empty<OssTransactionStatus>(),
    };

    /// <summary>
    /// Staying in the same status is always allowed, even for Berichtigt. A source status missing
    /// from the table permits nothing but that no-op.
    /// </summary>
    public static bool WechselErlaubt(OssTransactionStatus von, OssTransactionStatus nach)
        => von == nach
           || (Erlaubt.TryGetValue(von, out var ziele) && Array.IndexOf(ziele, nach) >= 0);

    /// <summary>
    /// Prueft einen Wechsel mit aussagekraeftiger Begruendung — der Aufrufer
    /// bekommt einen Pruefschluessel statt einer leeren Ablehnung.
    /// </summary>
    public static OssLedgerStatusPruefung Pruefe(OssTransactionStatus von, OssTransactionStatus nach)
    {
        // The no-op check comes first, so Gemeldet to Gemeldet succeeds instead of being reported
        // as immutable.
        if (von == nach)
            return OssLedgerStatusPruefung.Ok();

        if (WechselErlaubt(von, nach))
            return OssLedgerStatusPruefung.Ok();

        // Only Gemeldet and Berichtigt get their own codes. Any other rejected move, such as Offen
        // to Gemeldet, gets the generic invalid-transition code.
        if (von == OssTransactionStatus.Gemeldet)
            return new OssLedgerStatusPruefung
            {
                Code  = CodeGemeldetUnveraenderlich,
                Grund = "Dieser Umsatz ist bereits in einer uebermittelten Meldung "
                      + "enthalten. Er wird nicht zurueckgesetzt -- eine Aenderung "
                      + "laeuft ueber eine Berichtigung des Ursprungszeitraums.",
            };

        if (von == OssTransactionStatus.Berichtigt)
            return new OssLedgerStatusPruefung
            {
                Code  = CodeBerichtigtUnveraenderlich,
                Grund = "Dieser Umsatz ist durch eine Berichtigung ueberholt. Der "
                      + "Eintrag bleibt als Beleg stehen und wird nicht mehr veraendert.",
            };

        return new OssLedgerStatusPruefung
        {
            Code  = CodeUnzulaessig,
            Grund = $"Der Wechsel von {von} nach {nach} ist nicht vorgesehen.",
        };
    }

    /// <summary>
    /// Klaerung eines Pruefschluessels — die ERWARTETE Bewegung, keine
    /// Ausnahme. Eine Zeile kann aus mehreren unabhaengigen Gruenden im
    /// Pruefstatus stehen: Das Aufloesen EINES Grundes darf keinen anderen
    /// verdecken. Der Aufrufer muss deshalb lesen, was danach noch offen ist,
    /// und die verbleibenden Gruende zeigen.
    /// </summary>
    public static OssLedgerStatusPruefung PruefeKlaerung(OssTransaction? eintrag)
    {
        if (eintrag is null)
            return new OssLedgerStatusPruefung
            {
                Code = CodeKeinPrueffall, Grund = "Kein Eintrag.",
            };

        // Status text that does not parse is read as Offen. Such an entry is then rejected as not
        // under review instead of throwing.
        var von = Enum.TryParse<OssTransactionStatus>(eintrag.Status, out var s)
            ? s : OssTransactionStatus.Offen;

        // Only entries in Pruefung can be cleared. The target is always Offen, never directly
        // InMeldung or Gemeldet.
        if (von != OssTransactionStatus.Pruefung)
            return new OssLedgerStatusPruefung
            {
                Code  = CodeKeinPrueffall,
                Grund = $"Der Umsatz steht im Status {von} und nicht zur Pruefung.",
            };

        // Zurueck nach Offen: die Meldung kann ihn wieder aufnehmen.
        return Pruefe(von, OssTransactionStatus.Offen);
    }
}
