/*
 * Availability codes kept as snake_case strings such as "in_stock" rather than as enum values.
 */
namespace BribeRio.SharedModels.Integrationen.AutomaNet;

public static class AutomaNetVerfuegbarkeitStatus
{
    public const string InStock = "in_stock";
    public const string External = "external";
    public const string Backorder = "backorder";
}
