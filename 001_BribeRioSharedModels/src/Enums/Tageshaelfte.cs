/*
 * Ganztags is 0, the default, covering the whole day; Vormittag and Nachmittag split it.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum Tageshaelfte
{
    [Description("Ganzer Tag")]
    Ganztags = 0,
    [Description("Vormittag")]
    Vormittag = 1,
    [Description("Nachmittag")]
    Nachmittag = 2,
}
