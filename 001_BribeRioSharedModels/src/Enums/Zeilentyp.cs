/*
 * Document line kinds: Normal 0, Leerzeile 1 and Versand 2.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum Zeilentyp
{
    [Description("Normal")]   Normal   = 0,
    [Description("Leerzeile")] Leerzeile = 1,
    [Description("Versand")]  Versand  = 2,
}
