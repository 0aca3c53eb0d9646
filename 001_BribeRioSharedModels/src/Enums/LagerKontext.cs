/*
 * Two stock contexts, implicitly 0 (Handelsware) and 1 (VerbrauchswareIntern).
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum LagerKontext
{
    [Description("Handelsware")]
    Handelsware,

    [Description("Verbrauchsware intern")]
    VerbrauchswareIntern
}
