/*
 * Reasons a customer returns goods; implicit values run from 0 (Defekt) to 6 (Sonstiges).
 */
namespace BribeRio.SharedModels.Enums;

public enum Rueckgabegrund
{
    Defekt,
    FalschGeliefert,
    GefaelltNicht,
    FalschBestellt,
    ZuVielBestellt,
    Widerruf,
    Sonstiges
}
