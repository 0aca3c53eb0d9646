using System;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>
    /// Kompakte Kennzahlen einer Inventurkampagne fuer Verzeichnisse, Berichte und KI-Analysen.
    /// </summary>
    /// <param name="PlaetzeGesamt">Gesamtzahl der in der Kampagne enthaltenen Regalplaetze.</param>
    /// <param name="PlaetzeAbgeschlossen">Anzahl der abgeschlossenen Regalplaetze.</param>
    /// <param name="PositionenGesamt">Gesamtzahl der in der Kampagne erfassten Zaehlpositionen.</param>
    /// <param name="Gezaehlt">Anzahl der gezaehlten Positionen.</param>
    /// <param name="Geprueft">Anzahl der geprueften Positionen.</param>
    /// <param name="Abweichungen">Anzahl der bisher bekannten Abweichungen.</param>
    /// <param name="OffeneNachzaehlungen">Anzahl der noch offenen Nachzaehlungen.</param>
    /// <param name="VollstaendigGeprueft">Gibt an, ob alle Positionen geprueft wurden.</param>
    /// <param name="Differenzwert">Summe der bewerteten Differenzen.</param>
    /// <param name="Fehlwert">Summe der negativen bewerteten Differenzen.</param>
    /// <param name="Mehrwert">Summe der positiven bewerteten Differenzen.</param>
    /// <param name="PositionenOhneBewertung">Anzahl der noch nicht bewerteten Zaehlpositionen.</param>
    public sealed record InventurKampagnenBerichtKennzahlen(
        int PlaetzeGesamt,
        int PlaetzeAbgeschlossen,
        int PositionenGesamt,
        int Gezaehlt,
        int Geprueft,
        int? Abweichungen,
        int? OffeneNachzaehlungen,
        bool VollstaendigGeprueft,
        decimal? Differenzwert = null,
        decimal? Fehlwert = null,
        decimal? Mehrwert = null,
        int? PositionenOhneBewertung = null);

    /// <summary>
    /// Optionale, injizierte Beschriftungen fuer Berichtstexte sowie eine optionale Umrechnung in Ortszeit.
    /// </summary>
    public sealed record InventurKampagnenBerichtBeschriftung(
        Func<InventurRegalSchluessel, string>? Regal,
        Func<InventurKampagnePhase, string>? Phase,
        Func<InventurTyp, string>? Typ,
        Func<InventurStatus, string>? Sitzungszustand,
        Func<InventurKampagneProtokollAktion, string>? Aktion,
        Func<DateTime, DateTime>? Ortszeit);
}
