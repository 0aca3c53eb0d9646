namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Das Ergebnis eines EÜR-Zeitraums (§ 4 Abs. 3 EStG): der steuerliche Gewinn und der
/// Cashflow. Beide stehen nebeneinander, werden aber nicht miteinander verrechnet.
/// </summary>
public sealed class EuerErgebnis
{
    /// <summary>Steuerlicher Gewinn (§ 4 Abs. 3 EStG); leer, solange gesperrte oder
    /// nicht ausgeglichene Posten stehen.</summary>
    public decimal? Gewinn { get; init; }

    /// <summary>Cashflow: die Summe der Zahlbeträge aller Ereignisse.</summary>
    public decimal Cashflow { get; init; }

    /// <summary>Wie vollständig der <see cref="Gewinn"/> ist.</summary>
    public EuerPruefstatus Status { get; init; }

    /// <summary>Die Summe der Zahlbeträge (ohne Vorzeichen) der Ereignisse, die nicht
    /// vollständig geprüft oder nicht ausgeglichen sind.</summary>
    public decimal SummePruefung { get; init; }

    /// <summary>Der Teil des Cashflows aus Ereignissen ohne Zahlungsdatum.</summary>
    public decimal SummeOhneDatum { get; init; }

    public static EuerErgebnis Aus(IEnumerable<EuerTaxEvent> ereignisse)
    {
        // Null input counts as empty, and null events are skipped. Empty input yields status
        // Vollstaendig, Gewinn 0 and Cashflow 0.
        var alle = (ereignisse ?? Enumerable.Empty<EuerTaxEvent>()).Where(e => e != null).ToList();
        var offen = alle.Where(e => !e.IstAusgeglichen).ToList();

        // Any unbalanced event or any Sperrend event blocks the result, even when the unbalanced
        // event's own status is Vollstaendig. Otherwise any Warnung warns.
        var status = offen.Count > 0 || alle.Any(e => e.Pruefstatus == EuerPruefstatus.Sperrend)
            ? EuerPruefstatus.Sperrend
            : alle.Any(e => e.Pruefstatus == EuerPruefstatus.Warnung)
                ? EuerPruefstatus.Warnung
                : EuerPruefstatus.Frei;

        // Gewinn stays null while blocked, so no partial profit is shown, but Cashflow is always
        // summed. SummePruefung adds absolute amounts: an inflow of 100 and an outflow of −100
        // give 200, not 0.
        return new EuerErgebnis
        {
            Gewinn = status == EuerPruefstatus.Sperrend ? (decimal?)null : alle.Sum(e => e.Gewinnwirkung),
            Cashflow = alle.Sum(e => e.Zahlbetrag),
            Status = status,
            SummePruefung = alle
                .Where(e => (e.Pruefstatus != EuerPruefstatus.Frei) || !e.IstAusgeglichen)
                .Sum(e => Math.Abs(e.Zahlbetrag)),
            SummeOhneDatum = alle.Where(e => e.TaxCashFlowDate is null).Sum(e => e.Zahlbetrag),
        };
    }
}

/// <summary>
/// Die Anzeigetexte der steuerlichen Felder einer Zahlung.
/// </summary>
public static class EuerFeldbezeichnung
{
    /// <summary>
    /// Each new field key needs its own case here, or its enum name appears as the label.
    /// </summary>
    public static string Text(EuerFieldKey feld) => feld switch
    {
        EuerFieldKey.OperatingRevenueTaxable => "Umsatzerlöse",
        EuerFieldKey.OperatingRevenueTaxFree => "Umsatzerlöse ohne Umsatzsteuer",
        EuerFieldKey.ReceivedVat => "Vereinnahmte Umsatzsteuer",
        EuerFieldKey.VatRefund => "Erstattung vom Finanzamt",
        EuerFieldKey.PrivateAssetUseIncome => "Private Anlagennutzung",
        EuerFieldKey.PrivateVehicleUseIncome => "Private Kfz-Nutzung",
        EuerFieldKey.OtherOperatingIncome => "Sonstige Betriebseinnahmen",
        EuerFieldKey.AssetDisposalProceeds => "Anlagenabgang, Veräußerungserlös",
        EuerFieldKey.GoodsAndMaterials => "Waren, Roh- und Hilfsstoffe",
        EuerFieldKey.PurchasedServices => "Fremdleistungen",
        EuerFieldKey.DeductibleInputVat => "Abziehbare Vorsteuer",
        EuerFieldKey.VatPayments => "Umsatzsteuer-Zahlung ans Finanzamt",
        EuerFieldKey.PrivateAssetDepreciation => "Betriebliche AfA des Privatvermögens",
        EuerFieldKey.PrivateAssetOperatingExpense => "Betriebliche Kosten des Privatvermögens",
        EuerFieldKey.PrivateVehicleUseExpense => "Betriebliche Fahrtkosten des privaten Kfz",
        EuerFieldKey.OtherOperatingExpense => "Sonstige Betriebsausgaben",
        EuerFieldKey.Depreciation => "Abschreibung (AfA)",
        EuerFieldKey.AssetDisposalBookValue => "Anlagenabgang, Restbuchwert",
        EuerFieldKey.PrivateContribution => "Privateinlage",
        EuerFieldKey.PrivateWithdrawal => "Privatentnahme",
        EuerFieldKey.NeutralTransfer => "Umbuchung",
        EuerFieldKey.AssetAcquisition => "Anschaffung Anlagegut (über die AfA verteilt)",
        EuerFieldKey.Unclassified => "Nicht eingeordnet",
        // Unbekannte Felder erscheinen mit ihrem Enum-Namen.
        _ => feld.ToString(),
    };

    /// <summary>Ob das Feld reine Steuerbeträge trägt: die vereinnahmte Umsatzsteuer
    /// oder die abziehbare Vorsteuer.</summary>
    public static bool IstReineSteuerseite(EuerFieldKey feld)
        => feld == EuerFieldKey.ReceivedVat || feld == EuerFieldKey.DeductibleInputVat;
}
