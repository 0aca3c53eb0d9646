using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>Ein EÜR-Tax-Event ist kein Zahlungsvorgang, kein Zuordnungsensemble und keine Zeitlinie. Es fasst eine
/// Zahlung, ihr Kontierungsziel und ihre EÜR-Aufteilung zu EINEM unveränderbaren Lesemodell zusammen.
/// </summary>
public sealed class EuerTaxEvent
{
    /// <summary>
    /// Quelle, QuelleId and Nummer come from the assigned claim; without a claim they are Dokument,
    /// 0 and 0, so a zero id means no claim, not a real source row.
    /// </summary>
    public EuerVorgangQuelle Quelle { get; init; }
    public int QuelleId { get; init; }
    public int Nummer { get; init; }

    public int? ZahlungsvorgangId { get; init; }
    public int? ZuordnungId { get; init; }
    public string? Belegartbezeichnung { get; init; }

    /// <summary>
    /// Null when there is no claim or the claim has no account assignment; the property carries no
    /// default.
    /// </summary>
    public string Konto { get; init; }
    public string Text { get; init; } = string.Empty;
    public string Waehrung { get; init; } = "EUR";
    /// <summary>
    /// A fixed default that the factory never overrides, so every event it builds carries this
    /// value.
    /// </summary>
    public string RegelVersion { get; init; } = "EUER_DE_2026";

    public DateTime? InvoiceDate { get; init; }
    public DateTime? SupplyDate { get; init; }
    public DateTime? DueDate { get; init; }
    public DateTime? PaymentDate { get; init; }
    public DateTime? BankBookingDate { get; init; }

    /// <summary>Der EÜR-Tax-Stichtag (§11 Abs. 1 EStG); ohne ihn gibt es keine Periode.</summary>
    public DateTime? TaxCashFlowDate { get; init; }

    public ZeitachsenHerkunft Herkunft { get; init; }
    /// <summary>
    /// The default value when no tax cash-flow date is set; otherwise the period chosen by the
    /// 10-day test, which can differ from the one derived directly from the date.
    /// </summary>
    public EuerPeriode Periode { get; init; }

    public bool RegelmaessigWiederkehrend { get; init; }

    // Steuerliche Angaben der Forderung, die das Ereignis mitführt.
    public int? EuerWirtschaftlichesJahr { get; init; }
    public DateTime? EuerGesetzlicheFaelligkeit { get; init; }
    public bool IstSteuerzahlung { get; init; }
    public decimal? BetrieblicherAnteilProzent { get; init; }
    public decimal? VorsteuerAbzugBetrieblichProzent { get; init; }
    public bool? VorsteuerIstSonstigeLeistung { get; init; }
    public string? SteuerlicheAngabenNachweis { get; init; }
    public string? AnlageSteuerdatenJson { get; init; }
    public int? SteuerangabenBelegId { get; init; }

    /// <summary>Der Zahlbetrag des ersten, ungeteilten Ereignisses, wenn dieses aus einer Teilung stammt.</summary>
    public decimal? OriginalZahlbetrag { get; init; }

    /// <summary>
    /// Holds each reason at most once, in the order it was first reported; the first entry is the
    /// one shown.
    /// </summary>
    public IReadOnlyList<EuerHinweisGrund> Hinweise { get; init; } = Array.Empty<EuerHinweisGrund>();

    /// <summary>Der Hinweis, den der Aufrufer anzeigt — der erste in der Reihenfolge des Erzeugens.</summary>
    public EuerHinweisGrund? Hinweis => Hinweise.Count > 0 ? Hinweise[0] : (EuerHinweisGrund?)null;

    public bool IstUnbar { get; init; }
    public decimal Zahlbetrag { get; init; }
    public IReadOnlyList<EuerTaxComponent> Komponenten { get; init; } = Array.Empty<EuerTaxComponent>();

    /// <summary>
    /// Only ever tightened while building: Frei, then Warnung, then Sperrend, never relaxed by a
    /// later finding.
    /// </summary>
    public EuerPruefstatus Pruefstatus { get; init; } = EuerPruefstatus.Frei;

    public decimal KomponentenSumme => Komponenten.Sum(k => k.Betrag);

    /// <summary>
    /// True when the components add up exactly to the payment. A non-cash event with a zero amount
    /// also counts as balanced, whatever its components are.
    /// </summary>
    public bool IstAusgeglichen => KomponentenSumme == Zahlbetrag || (IstUnbar && Zahlbetrag == 0m);

    /// <summary>
    /// Sums only the profit-relevant components, so VAT lines, neutral movements, asset
    /// acquisitions and unassigned blocks add nothing. For example, a 119.00 receipt split 100.00 +
    /// 19.00 affects profit by only 100.00 if the VAT line is not profit-relevant.
    /// </summary>
    public decimal Gewinnwirkung => Komponenten.Where(k => k.Gewinnwirksam).Sum(k => k.Betrag);
}

/// <summary>Die Eingabe für genau ein EÜR-Tax-Event. Das Flag SteuerstatusAusStammdaten trägt, ob der Steuerstatus
/// aus den Stammdaten abgeleitet wurde.
///
/// FAILURE CONTRACT: errechnen darf der Builder nichts, was nicht dasteht. Ein leerer Steuerstatus ist ein BEFUND und
/// kein Nachweis — ohne ihn wird nichts zerlegt.</summary>
public sealed class EuerTaxEingabe
{
    /// <summary>
    /// Signed: a negative amount reverses the direction of every component and flips the
    /// Refund/Repayment and NeutralPayment/NeutralWithdrawal fields.
    /// </summary>
    public decimal Zahlbetrag { get; init; }

    /// <summary>Die zugeordnete Forderung. NULL = keine Zuordnung; der Zahlbetrag bleibt dann unzugeordnet.</summary>
    public BribeRio.SharedModels.Buchhaltung.Forderung? Forderung { get; init; }

    /// <summary>
    /// Undefiniert and Sonstiges are both treated as missing; either one blocks the event and stops
    /// the split.
    /// </summary>
    public UmsatzsteuerStatusArt Steuerstatus { get; init; } = UmsatzsteuerStatusArt.Unbekannt;
    public bool SteuerstatusAusStammdaten { get; init; }

    /// <summary>Steuerstatus zum Erwerb eines Anlageguts; ohne Angabe gilt <see cref="Steuerstatus"/>.</summary>
    public UmsatzsteuerStatusArt? AnlageErwerbsSteuerstatus { get; init; }
    public bool AnlageErwerbsSteuerstatusAusStammdaten { get; init; }

    // Angaben, die sonst aus der Forderung kommen; gesetzt gehen sie vor.
    public int? EuerWirtschaftlichesJahr { get; init; }
    public DateTime? EuerGesetzlicheFaelligkeit { get; init; }
    public decimal? BetrieblicherAnteilProzent { get; init; }
    public decimal? VorsteuerAbzugBetrieblichProzent { get; init; }
    public bool? VorsteuerIstSonstigeLeistung { get; init; }
    public string? SteuerlicheAngabenNachweis { get; init; }
    public string? AnlageSteuerdatenJson { get; init; }

    /// <summary>Der weitergeleitete Hinweis aus der Buchungs-Zeitlinie. NULL = es gilt der Hinweis der Forderung.</summary>
    public EuerHinweisGrund? ForderungsHinweis { get; init; }

    /// <summary>Der weitergeleitete Kontierungs-Hinweis aus der Buchungs-Zeitlinie. NULL = es gilt der
    /// Kontierungs-Hinweis der Forderung.</summary>
    public EuerHinweisGrund? KontierungsHinweis { get; init; }

    /// <summary>Die weitergeleitete Abzugsart aus der Anwendungsschicht.
    /// NichtAngegeben (der Standardwert) = es gilt die Abzugsart der Forderung.</summary>
    public EuerAbzugsart Abzugsart { get; init; } = EuerAbzugsart.NichtAngegeben;

    /// <summary>Steht der Vorgang im Anlagenregister als eigenes Anlagegut? Eine Abzugsbeschränkung AM ANLAGEGUT
    /// ist ein anderer Befund als die auf Konto- oder Kreditorenebene.</summary>
    public bool AnlagegutImRegister { get; init; }

    /// <summary>Das Rechnungsdatum.</summary>
    public DateTime? InvoiceDate { get; init; }

    /// <summary>Das Leistungsdatum (Fact aus dem Dokument).</summary>
    public DateTime? SupplyDate { get; init; }

    /// <summary>Das Fälligkeitsdatum des Dokuments.</summary>
    public DateTime? DueDate { get; init; }

    /// <summary>Das Zahlungsdatum aus dem Zahlungsvorgang.</summary>
    public DateTime? PaymentDate { get; init; }

    /// <summary>Das Kontodatum des Kontoauszugs.</summary>
    public DateTime? BankBookingDate { get; init; }

    /// <summary>Das EÜR-Tax-Datum; aus ihm folgen Periode und 10-Tage-Test.</summary>
    public DateTime? TaxCashFlowDate { get; init; }

    /// <summary>
    /// Copied to the event unchanged and not evaluated by the builder.
    /// </summary>
    public ZeitachsenHerkunft Herkunft { get; init; }

    /// <summary>Regelmäßig wiederkehrend? Maßgeblich für den 10-Tage-Test; die Forderung kann es ebenfalls setzen.</summary>
    public bool RegelmaessigWiederkehrend { get; init; }

    /// <summary>Das Regelwerk, nach dem der 10-Tage-Test dieses Zuflusses geprüft wird.</summary>
    public AfaRegelwerk Zuflussregelwerk { get; init; }

    /// <summary>Der Beginnmonat des Wirtschaftsjahres; 1 = Kalenderjahr.</summary>
    public int WirtschaftsjahrBeginnMonat { get; init; } = 1;

    /// <summary>
    /// A blank or whitespace-only value falls back to the claim's text.
    /// </summary>
    public string Text { get; init; } = string.Empty;

    // Verknüpfung zur Zuordnungszeile. Beide optional — der Builder prüft sie nicht; das tut der Aufrufer,
    // der die Zeilen liest.
    public int? ZahlungsvorgangId { get; init; }
    /// <summary>
    /// Passed through unchanged; the builder neither checks nor resolves these ids.
    /// </summary>
    public int? ZuordnungId { get; init; }
    public string? Belegartbezeichnung { get; init; }
}
