/*
 * Shared dunning types: customer kind, a read-only view of one dunning letter with its level, date
 * and charges, action codes, proposal statuses with display text, interest kinds and interest
 * hints.
 */
using System.ComponentModel;
using BribeRio.SharedModels.FileCabinet;

namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>
/// Unbekannt is member 0, so a customer kind that was never set reads as unknown.
/// </summary>
public enum Kundenart
{
    Unbekannt,
    Verbraucher,
    Unternehmer,
}

/// <summary>
/// Fee, interest and flat charge are decimal, so adding them up keeps exact cent amounts without
/// binary rounding.
/// </summary>
public interface IMahnkostenSchreiben
{
    int Stufe { get; }
    DateTime Datum { get; }
    decimal Gebuehr { get; }
    decimal Zinsen { get; }
    decimal Pauschale { get; }
}

/// <summary>
/// Action codes are lower-case text constants that are inlined into callers; versand_klaeren and
/// akte_pruefen join their words with an underscore.
/// </summary>
public static class MahnAktionCode
{
    public const string Vorbereiten = "vorbereiten";
    public const string Pruefen = "pruefen";
    public const string Spaeter = "spaeter";
    public const string VersandKlaeren = "versand_klaeren";
    public const string Abwarten = "abwarten";
    public const string Klaeren = "klaeren";
    public const string AktePruefen = "akte_pruefen";
    public const string Keine = "keine";
}

/// <summary>
/// The Description texts are display labels, and Erledigt shows as "Erledigt (bezahlt)", so the
/// label and the member name differ.
/// </summary>
public enum MahnVorschlagStatus
{
    [Description("Neu")]
    Neu,

    [Description("Genehmigt")]
    Genehmigt,

    [Description("Entwurf erstellt")]
    EntwurfErstellt,

    [Description("Zurückgestellt")]
    Zurueckgestellt,

    [Description("Ignoriert")]
    Ignoriert,

    [Description("Mahnstopp")]
    Mahnstopp,

    [Description("Erledigt (bezahlt)")]
    Erledigt,
}

public enum MahnZinsArt
{
    Keine,
    Gesetzlich,
    Fest,
}

public enum MahnZinsHinweis
{
    KundenartUnbekannt,
    ZahlungOhneDatum,
    BetragNichtAusZahlungen,
    VerzugsbeginnAngenommen,
    VerzugsbeginnVorFaelligkeit,
    BasiszinsNichtHinterlegt,
    VerzugsbeginnUngeprueft,
}
