/*
 * Which booking field a Kontierung ML model predicts, numbered 0–3.
 */
namespace BribeRio.SharedModels.Kontierung;

public enum KontierungsMlModellTyp
{
    Sachkonto,
    Kostenstelle,
    Gegenkonto,
    Steuerschluessel
}
