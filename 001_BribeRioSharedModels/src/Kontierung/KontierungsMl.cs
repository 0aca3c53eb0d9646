/*
 * Model target fields and model lifecycle states; the values after the first run on from 0.
 */
namespace BribeRio.SharedModels.Kontierung;

public enum KontierungsMlModellTyp
{
    Sachkonto = 0,
    Kostenstelle,
    Gegenkonto,
    Steuerschluessel
}

public enum KontierungsMlStatus
{
    Inaktiv = 0,
    SammeltDaten,
    Trainierbar,
    Training,
    Aktiv
}
