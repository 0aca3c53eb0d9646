/*
 * Enums for correction documents: where a field value comes from, the correction flow, the price
 * basis, the tax source, sign-rule violations and the reasons a correction kind is locked.
 */
namespace BribeRio.SharedModels.Services;

public enum KorrekturFeldHerkunft
{
    NichtGesetzt,
    Spalte,
    JsonNachzuziehen,
    Fehlend,
}

public enum KorrekturFluss
{
    NichtGesetzt,
    Korrektur,
    Storno,
    StornoUndNeu,
}

public enum KorrekturPreisBasis
{
    UrspruenglicherEinzelpreis,
    FinalerNettoDeltaJeEinheit,
}

public enum KorrekturSteuerQuelle
{
    Keine,
    Steuerentscheidung,
    Rechenspur,
    Positionen,
    Belegspalten,
}

/// <summary>
/// NichtGesetzt is member 0, so an unchecked value reads as not set rather than as a violation.
/// </summary>
public enum KorrekturVorzeichenVerstoss
{
    NichtGesetzt,
    RichtungFehlt,
    NeutralMitBetrag,
    ErhoehungOhnePositiveSumme,
    MinderungOhneNegativeSumme,
    SteuerNeutralMitBruttoBetrag,
}

/// <summary>
/// NichtGesetzt and KeineSperre are different: member 0 means no result was set, while KeineSperre
/// is an explicit "no lock applies".
/// </summary>
public enum KorrekturartSperrgrund
{
    NichtGesetzt,
    KeineSperre,
    AusbaustufeAngabenBerichtigen,
    AusbaustufeNachberechnung,
    AusbaustufeStornoUndNeu,
    ZahlungBereitsAngerechnet,
    RechnungBereitsStorniert,
    KorrekturenGebucht,
}
