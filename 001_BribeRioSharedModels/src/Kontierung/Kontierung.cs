/*
 * Constants and enums for automatic account assignment; using System supplies the Flags attribute
 * used below.
 */
using System;

namespace BribeRio.SharedModels.Kontierung;

/// <summary>Systemkategorien der Kontierung.</summary>
public static class KontierungsSystemKategorien
{
    /// <summary>
    /// The double underscores set these literals apart from ordinary category text.
    /// </summary>
    public const string OffenVerbindlichkeit = "__OFFEN_VERBINDLICHKEIT__";

    public const string BezahltBank = "__BEZAHLT_BANK__";
}

/// <summary>Aus welchem Schritt der KontierungsEngine die Vorbelegung stammt.</summary>
[Flags]
public enum KontierungsQuelle
{
    Keine = 0,
    /// <summary>
    /// Each source is its own bit, so several steps can combine, e.g. Historie | RegelEngine is 8 |
    /// 32 = 40; Keine (0) sets no bit.
    /// </summary>
    GlobalesBasismodell = 1 << 0,
    FirmenMapping = 1 << 1,
    PartnerDefault = 1 << 2,
    Historie = 1 << 3,
    Aehnlichkeit = 1 << 4,
    RegelEngine = 1 << 5,
    MlNet = 1 << 6,
    Benutzer = 1 << 7,
    Validierung = 1 << 8,
}

/// <summary>Fachliche Warnungscodes der Kontierung.</summary>
public enum KontierungsWarnungCode
{
    Allgemein = 0,
    UstNullDeutscherLieferant,
    UstAbweichendPartner,
    BetragUngewoehnlichHoch,
    NeueKostenstellePartner,
    GegenkontoUnbekannt,
    SachkontoLeer,
    SemantikNichtGemappt,
    ConfidenceZuNiedrig,
    MehrereSachkontenBelegkopf,
    FachlichePruefung
}

public enum BuchungsVorschlagStatus
{
    Offen = 0,
    /// <summary>
    /// The values after Offen are implicit, so Uebernommen is 1 and Abgelehnt is 3.
    /// </summary>
    Uebernommen,
    Geaendert,
    Abgelehnt
}

public enum GegenkontoZuordnungBefund
{
    Anwendbar = 0,
    HatGegenkonto,
    NichtBezahlt,
    KeineZuordnung,
    Storniert,
    KeineEingangsrechnung,
    GleichSachkonto
}
