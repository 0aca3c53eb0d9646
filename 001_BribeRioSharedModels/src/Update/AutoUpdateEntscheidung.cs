/*
 * Auto-update decision, from doing nothing to installing now; Nichts (0) is the default.
 */
namespace BribeRio.SharedModels.Update
{
    public enum AutoUpdateEntscheidung
    {
        Nichts = 0,

        NurAnzeigen = 1,

        ImHintergrundLaden = 2,

        JetztInstallieren = 3,
    }
}
