using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Summierte Fortschrittszahlen. Wiederverwendbar für die Gesamtkampagne, je Regal und je
/// Platzsitzung.
/// </summary>
public sealed record InventurKennzahlen(
    int PlaetzeGesamt,
    int PlaetzeFreigegeben,
    int PlaetzeNichtBegonnen,
    int PlaetzeAbgeschlossen,
    int PositionenGesamt,
    int Gezaehlt,
    int Geprueft,
    int Abweichungen,
    int? Ungeklaert,
    int? OffeneNachzaehlungen)
{
    public static readonly InventurKennzahlen Leer = new(
        0, 0, 0, 0, 0, 0, 0, 0, Ungeklaert: 0, OffeneNachzaehlungen: 0);

    /// <summary>
    /// A total of zero gives 0 instead of dividing by zero; for example, 45 counted of 60 gives 75.
    /// </summary>
    public double ZaehlFortschrittProzent =>
        PositionenGesamt <= 0 ? 0 : 100.0 * Gezaehlt / PositionenGesamt;

    public double PruefFortschrittProzent =>
        PositionenGesamt <= 0 ? 0 : 100.0 * Geprueft / PositionenGesamt;

    /// <summary>
    /// A campaign with no places never counts as fully checked.
    /// </summary>
    public bool VollstaendigGeprueft =>
        PlaetzeGesamt > 0 && PlaetzeAbgeschlossen == PlaetzeGesamt;

    /// <summary>
    /// Summiert mehrere Kennzahlen zu einer. Offene Pruefpunkte bleiben <c>null</c>, wenn einer
    /// der Teile keine haette — sie werden nie als 0 vortaeuschen, was sie nicht messen.
    /// </summary>
    public static InventurKennzahlen Summe(IEnumerable<InventurKennzahlen>? teile)
    {
        // Null parts are skipped, and a null or empty input returns Leer, whose open items are 0
        // rather than null.
        var liste = teile?.Where(t => t is not null).ToList() ?? [];
        if (liste.Count == 0)
        {
            return Leer;
        }

        // A single part with a null open-item value makes that whole total null.
        return new InventurKennzahlen(
            PlaetzeGesamt: liste.Sum(t => t.PlaetzeGesamt),
            PlaetzeFreigegeben: liste.Sum(t => t.PlaetzeFreigegeben),
            PlaetzeNichtBegonnen: liste.Sum(t => t.PlaetzeNichtBegonnen),
            PlaetzeAbgeschlossen: liste.Sum(t => t.PlaetzeAbgeschlossen),
            PositionenGesamt: liste.Sum(t => t.PositionenGesamt),
            Gezaehlt: liste.Sum(t => t.Gezaehlt),
            Geprueft: liste.Sum(t => t.Geprueft),
            Abweichungen: liste.Sum(t => t.Abweichungen),
            Ungeklaert: liste.All(t => t.Ungeklaert.HasValue)
                ? liste.Sum(t => t.Ungeklaert!.Value)
                : null,
            OffeneNachzaehlungen: liste.All(t => t.OffeneNachzaehlungen.HasValue)
                ? liste.Sum(t => t.OffeneNachzaehlungen!.Value)
                : null);
    }
}

/// <summary>
/// Stand <b>eines</b> Platzes innerhalb der Kampagne mit seinen Sitzungen. <see cref="AktuelleSitzung"/>
/// bleibt auch nach dem Abschluss gesetzt, sodass der Platz-Stand auf "abgeschlossen" stehen bleibt.
/// </summary>
public sealed record InventurKampagnenPlatzStand(
    int LagerortId,
    LagerOrt? Lagerort,
    InventurRegalSchluessel? Regal,
    LagerplatzInventur? AktuelleSitzung,
    IReadOnlyList<LagerplatzInventur> Sitzungen,
    int ErwartetePositionen)
{
    /// <summary>Der Lagerort ist nicht mehr vorhanden.</summary>
    public bool IstGeloescht => Lagerort is null;

    /// <summary>Es gibt eine freigegebene, nicht stornierte Platz-Inventur.</summary>
    public bool IstFreigegeben =>
        AktuelleSitzung is not null && AktuelleSitzung.Status != InventurStatus.Storniert;

    /// <summary>Noch keine freigegebene Sitzung.</summary>
    public bool IstNichtBegonnen => !IstFreigegeben;

    /// <summary>Die letzte Sitzung ist abgeschlossen (und nicht storniert).</summary>
    public bool IstAbgeschlossen =>
        AktuelleSitzung?.Status == InventurStatus.Abgeschlossen;

    /// <summary>
    /// Without a live session, the expected count is used, so a cancelled session falls back to it
    /// too.
    /// </summary>
    public int PositionenGesamt =>
        IstFreigegeben ? AktuelleSitzung!.PositionenGesamt : ErwartetePositionen;

    public int Gezaehlt => IstFreigegeben ? AktuelleSitzung!.PositionenGezaehlt : 0;

    /// <summary>
    /// Positions count as checked only once the session is closed, and then all at once; an open
    /// session adds 0 even if it is partly counted.
    /// </summary>
    public int Geprueft => IstAbgeschlossen ? AktuelleSitzung!.PositionenGesamt : 0;

    public int Abweichungen =>
        IstFreigegeben ? AktuelleSitzung!.PositionenMitAbweichung : 0;
}
