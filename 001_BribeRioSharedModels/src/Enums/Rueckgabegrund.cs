/*
 * Return reasons; the implicit values run 0 to 6, with Sonstiges last.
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
    Sonstiges,
}
