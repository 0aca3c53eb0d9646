namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Reiner Eingabezustand fuer die deutsche Umsatzsteuer-Entscheidung.
///
/// <para>
/// Diese Klasse ist bewusst frei von Service-, WPF- und Datenbankzugriffen.
/// Sie transportiert nur Fakten, die eine Entscheidung brauchen.
/// </para>
/// </summary>
public sealed class VatContext
{
    /// <summary>Anrede des Firmenkunden; "Firma" macht ihn zum Unternehmenskunden.</summary>
    public string? KundeAnrede { get; set; }

    /// <summary>Klarname des Kundenlandes wie in der Datenbank gefuehrt (z. B. "Schweiz", "Deutschland").</summary>
    public string? KundeLandKlartext { get; set; }

    /// <summary>USt-IdNr. des Firmenkunden.</summary>
    public string? KundeUstIdNr { get; set; }

    /// <summary>Ist der Kunde Unternehmer? (null = unbekannt)</summary>
    public bool? KundeIstUnternehmer { get; set; }

    /// <summary>Umsatzsteuer-Status der eigenen Firma (Standard / Kleinunternehmer).</summary>
    public string? FirmaUmsatzbesteuerung { get; set; }

    /// <summary>Firmenname (Verkaeufer).</summary>
    public string? FirmaName { get; set; }

    /// <summary>Firmenland als Klartext.</summary>
    public string? FirmaLandKlartext { get; set; }

    /// <summary>Firmenland als ISO-2.</summary>
    public string? FirmaLandIso2 { get; set; }

    /// <summary>Umsatzsteuer-Identifikationsnummer der eigenen Firma.</summary>
    public string? FirmaUstIdNr { get; set; }

    /// <summary>
    /// Manueller Benutzer-Override: wahr, wenn der Benutzer die Steuerentscheidung
    /// bewusst selbst festlegt.
    /// </summary>
    public bool BenutzerHatSteuerManuellGesetzt { get; set; }

    /// <summary>Der manuell gesetzte Steuerfall (nur signifikant bei manuellem Override).</summary>
    public TaxCase? ManuellerSteuerfall { get; set; }

    /// <summary>Rechnungsland als ISO-2.</summary>
    public string? RechnungslandIso2 { get; set; }

    /// <summary>Lieferland als ISO-2.</summary>
    public string? LieferlandIso2 { get; set; }

    /// <summary>Leistungsort als ISO-2.</summary>
    public string? LeistungsortIso2 { get; set; }

    /// <summary>Art der Leistung des Belegs.</summary>
    public string? LeistungsArt { get; set; }

    /// <summary>Signalisiert den manuellen Ausfuhrlieferung-Schalter der Zahlung (User hat explizit festgelegt).</summary>
    public bool AusfuhrlieferungManuell { get; set; }

    /// <summary>Signalisiert das Vorhandensein eines Ausfuhrbelegs (B2C-Zwang oder zollamtlicher Ausgangsvermerk).</summary>
    public bool AusfuhrnachweisVorhanden { get; set; }

    /// <summary>Signalisiert eine dokumentierte innergemeinschaftliche Lieferung.</summary>
    public bool InnergemeinschaftlicherNachweisVorhanden { get; set; }

    /// <summary>Die USt-IdNr. des Kunden wurde als gueltig bestaetigt.</summary>
    public bool UstIdGueltig { get; set; }

    /// <summary>Die USt-IdNr. des Kunden wurde geprueft.</summary>
    public bool UstIdGeprueft { get; set; }

    /// <summary>
    /// Kept alongside the UstIdGueltig and UstIdGeprueft flags; this type does not keep them
    /// consistent with one another.
    /// </summary>
    public VatIdValidationStatus UstIdPruefstatus { get; set; }

    public CustomerTaxStatus KundeSteuerstatus { get; set; }

    public VatSpecialGoodsType SonderwarenArt { get; set; }

    public ProductVatCategory ProduktSteuerkategorie { get; set; }

    public OssSupplyType OssUmsatzart { get; set; }

    /// <summary>
    /// Null means the net amount is unknown, which is not the same as zero.
    /// </summary>
    public decimal? NettobetragEur { get; set; }

    public bool OssAktiv { get; set; }

    public OssRegistration OssRegistrierung { get; set; }

    public OssThresholdState SchwellenStand { get; set; }

    /// <summary>
    /// Null is accepted; the establishment rules treat null as "no establishments".
    /// </summary>
    public IReadOnlyList<VatEstablishment>? Einrichtungen { get; set; }

    /// <summary>
    /// Null means no rate lookup is available for this context.
    /// </summary>
    public IVatRateProvider? SteuersatzVerzeichnis { get; set; }

    public DateTime? TaxPointDate { get; set; }

    /// <summary>
    /// Free text kept apart from IstFirmenkunde, which uses only KundeAnrede.
    /// </summary>
    public string? KundenTyp { get; set; }

    public string? VersandStartLandIso2 { get; set; }

    /// <summary>Postleitzahl der Lieferadresse.</summary>
    public string? LieferadressePlz { get; set; }

    /// <summary>
    /// Empty by default, never null.
    /// </summary>
    public IReadOnlyList<double> ProduktSteuersaetze { get; set; } = [];

    /// <summary>Aktives Steuerprofil fuer diesen Kontext.</summary>
    public TaxProfileCode TaxProfile { get; set; }

    /// <summary>Firma ist Kleinunternehmer laut Umsatzsteuer-Status der Firma.</summary>
    public bool IstKleinunternehmer => !string.IsNullOrWhiteSpace(FirmaUmsatzbesteuerung)
        && FirmaUmsatzbesteuerung.IndexOf("Kleinunternehmer", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Kunde ist erkennbar Firmenkunde (Anrede "Firma").</summary>
    public bool IstFirmenkunde => !string.IsNullOrWhiteSpace(KundeAnrede)
        && string.Equals(KundeAnrede.Trim(), "Firma", StringComparison.OrdinalIgnoreCase);

    // --- Marktplatz-Steuer (§3 Abs. 3 i.V.m. §25e UStG) ---

    /// <summary>True wenn der Marktplatz (z.B. eBay) als fiktiver Lieferer gilt.</summary>
    public bool MarktplatzIstFiktiverLieferer { get; set; }

    /// <summary>Vormaterialisierter Marktplatz-Steuerkontext als Input-Wert fuer die fachliche Bewertung.</summary>
    public MarktplatzSteuerInfo? MarktplatzSteuer { get; set; }

    /// <summary>Laufzeitbewertung des Marktplatzes fuer den aktuellen Steuerfall.</summary>
    public MarktplatzSteuerBewertung? MarktplatzBewertung { get; set; }
}

/// <summary>
/// Output of the VAT decision, immutable after construction.
/// </summary>
public sealed class VatDecision
{
    public bool IstSteuerfrei { get; init; }
    /// <summary>
    /// Percent value, for example 19 for 19 %, not 0.19.
    /// </summary>
    public double UstProzent { get; init; }
    public VatRuleType Rule { get; init; }
    public string Reason { get; init; } = string.Empty;
    public string Warning { get; init; } = string.Empty;
    public bool ReverseChargeHinweis { get; init; }
    public string SteuerbefreiungGrund { get; init; } = string.Empty;
    public bool IstInnergemeinschaftlich { get; init; }
    public bool IstAusfuhrlieferung { get; init; }
    public string RuleCode { get; init; } = string.Empty;
}
