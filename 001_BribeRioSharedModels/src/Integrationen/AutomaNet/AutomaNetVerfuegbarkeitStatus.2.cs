/*
 * String availability codes for AutomaNet, held as constants rather than as an enum.
 */
namespace BribeRio.SharedModels.Integrationen.AutomaNet;

public static class AutomaNetVerfuegbarkeitStatus
{
    public const string InStock   = "in_stock";
    public const string External  = "external";
    public const string Backorder = "backorder";
}
