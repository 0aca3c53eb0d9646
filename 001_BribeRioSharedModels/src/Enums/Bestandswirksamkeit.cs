namespace BribeRio.SharedModels.Enums;

/// <summary>Technische Wirkung einer Beleggegenbewegung im kooperativen Lagermodell.</summary>
public enum Bestandswirksamkeit
{
    /// <summary>
    /// Zero means a reversal moves no stock.
    /// </summary>
    KeineBestandsbewegung = 0,
    ZurueckInsHauptlager = 1,
    ZurueckInsSperrlager = 2,
    NurReservierungFreigeben = 3,
    Qualitaetsreklamation = 4,
    Warenruecksendung = 5,
}
