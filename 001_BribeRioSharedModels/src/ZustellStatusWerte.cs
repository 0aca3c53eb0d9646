/*
 * Delivery status texts matching EmailEmpfaengerZustellStatus member names, plus
 * TeilweiseUnzustellbar, which has no enum counterpart.
 */
namespace BribeRio.SharedModels;

public static class ZustellStatusWerte
{
    public const string Versendet = "Versendet";
    public const string Verzoegert = "Verzoegert";
    public const string Unzustellbar = "Unzustellbar";
    public const string Zugestellt = "Zugestellt";
    public const string Fehlgeschlagen = "Fehlgeschlagen";
    public const string TeilweiseUnzustellbar = "TeilweiseUnzustellbar";
}
