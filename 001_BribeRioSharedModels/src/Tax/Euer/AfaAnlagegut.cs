using BribeRio.SharedModels.Tax;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Ein geprüfter, abschreibbarer Vertrag für Verlauf und Ereignisleitung
/// (formaler Importvertrag; Mapping/Veranlagungsproduktion). Roh:
/// kein Verlauf, kein Buchwert, Wechsel-WJ nur Vorschlag, nicht gesetzt.
/// </summary>
public sealed class AfaAnlagegut
{
    /// <summary>
    /// Defaults to an empty string, never null.
    /// </summary>
    public string Bezeichnung { get; init; } = string.Empty;

    public decimal Bemessungsgrundlage { get; init; }

    /// <summary>Nach Verbilligungs-Abzug; ältestes Reglement nimmt ihn vorab vom Restbuchwert.</summary>
    public decimal Anschaffungskosten { get; init; }

    /// <summary>
    /// All properties are init-only. A different switch year therefore needs a fresh conversion,
    /// which is how the plan builder applies its proposal.
    /// </summary>
    public DateTime Beginn { get; init; }

    /// <summary>
    /// Useful life is counted in months, not years.
    /// </summary>
    public int NutzungsdauerMonate { get; init; }

    /// <summary>Wirtschaftsjahresbeginn-Monat; berechnete Größe aus Stichtag+Abweichung.</summary>
    public int WirtschaftsjahrBeginnMonat { get; init; } = 1;

    /// <summary>
    /// Without an explicit method the asset is straight-line. The plan builder proposes a switch
    /// only when this is Degressiv.
    /// </summary>
    public AfaMethode Methode { get; init; } = AfaMethode.Linear;

    /// <summary>EuerIVZ des Beleg-Scans WJ-1; sein Buchwert ist der des WJ.</summary>
    public int QuellBelegId { get; init; }

    /// <summary>
    /// Abgang (EuerVermoegenseinheitAbgang): Datum, Erlös. Beides endgültig wie
    /// die Bemessungsgrundlage – Art und Datum der „Verkaufszeile" IM Abgangsjahr ersetzen
    /// das Feld <c>AV-Abgang</c>, Zeitanteil-Pflicht (§7 Abs. 4 Satz 2) wird daraus
    /// gebildet. Zwei Felder statt eines zusammengesetzten Typs (durable-contract).
    /// </summary>
    public DateTime? AbgangDatum { get; init; }

    /// <summary>
    /// Nullable separately from AbgangDatum, so a disposal date can exist without proceeds.
    /// </summary>
    public decimal? AbgangErloes { get; init; }

    /// <summary>
    /// true wenn die Anlage im FOLGEJAHR des Abgangsjahres noch am VJ-R-Gut verzeichnet
    /// war (Verlauf überschreitet das Abgangsjahr). Voraussetzung für das Notloch, das den
    /// Restbuchwert am Ende dieses Folgejahres verbucht – ohne kein NULLT.
    /// </summary>
    public bool AbgangZeitanteilig { get; init; }

    /// <summary>
    /// Degressiv-Satz als explizit gesetzter Kunden-Override. null = „kein Override".
    /// </summary>
    public decimal? DegressiverSatzProzent { get; init; }

    /// <summary>
    /// Explizit bestätigter Wechsel von degressiv auf linear (gleiche
    /// Bindung wie der Satz).
    /// </summary>
    public int? WechselLinearAb { get; init; }
}
