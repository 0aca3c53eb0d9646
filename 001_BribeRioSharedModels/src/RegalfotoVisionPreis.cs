/*
 * Model name, per-image token equivalent and feature label for shelf-photo image analysis.
 */
namespace BribeRio.SharedModels
{
    public static class RegalfotoVisionPreis
    {
        public const string Modell = "azure-image-analysis";
        public const int AequivalentTokensJeBild = 2147;
        public const string Feature = "Regalfoto";
    }
}
