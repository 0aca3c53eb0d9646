/*
 * Reason codes, preparation statuses and series states used when preparing dunning notices.
 */
using BribeRio.SharedModels.FileCabinet;

namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>
/// The codes are lower-case and underscore-separated. The five Mahnstopp codes share the mahnstopp_
/// prefix, so a prefix test can pick out the whole group. Because they are consts, callers keep
/// their old value until they are rebuilt.
/// </summary>
public static class MahnVorbereitungGrund
{
    public const string Bezahlt = "bezahlt";
    public const string KeinOffenerBetrag = "kein_offener_betrag";
    public const string Storniert = "storniert";
    public const string Kulanz = "kulanz";
    public const string Entwurf = "entwurf";
    public const string NichtFaellig = "nicht_faellig";
    public const string BereitsGemahnt = "bereits_gemahnt";
    public const string StufeNichtDran = "stufe_nicht_dran";
    public const string NichtMahnbar = "nicht_mahnbar";
    public const string RechnungFehlt = "rechnung_fehlt";
    public const string MahnstoppRechnung = "mahnstopp_rechnung";
    public const string MahnstoppKunde = "mahnstopp_kunde";
    public const string MahnstoppGesetzt = "mahnstopp_gesetzt";
    public const string MahnstoppVermerkOffen = "mahnstopp_vermerk_offen";
    public const string MahnstoppAufgehoben = "mahnstopp_aufgehoben";
}

/// <summary>
/// Geplant is member 0, so a status that was never set reads as planned.
/// </summary>
public enum MahnVorbereitungStatus
{
    Geplant,
    ZurPruefung,
    VersandLaeuft,
    Versendet,
    Erledigt,
    Mahnstopp,
}

/// <summary>
/// Ausfuehrbar is member 0, so a value that was never computed reads as runnable; the other six
/// members each name a separate state.
/// </summary>
public enum MahnReihenLage
{
    Ausfuehrbar,
    NichtFaellig,
    SchwelleOffen,
    AbstandOffen,
    FristLaeuft,
    Erschoepft,
    KeineRegel,
}
