namespace BribeRio.SharedModels.Buchhaltung;

/// <summary>
/// Der Grund, aus dem ein Banklauf-Abgleich einen Buchungssatz NICHT selbsttätig 
/// aufnimmt.
/// </summary>
public enum BankAbgleichHindernis
{
    /// <summary>
    /// First member, so a default value means no obstacle.
    /// </summary>
    Keines,
    BetragNull,
    RichtungWidersprichtDemBeleg,
    BelegIstErgebnisneutral,
    EinnahmebelegGehoertAufDieVerkaufsseite,
}
