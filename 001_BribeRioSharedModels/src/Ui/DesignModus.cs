/*
 * Display theme: light, dark or automatic. Hell (0) is the default.
 */
namespace BribeRio.SharedModels.Ui
{
    public enum DesignModus
    {
        Hell = 0,

        Dunkel = 1,

        Automatisch = 2,
    }
}
