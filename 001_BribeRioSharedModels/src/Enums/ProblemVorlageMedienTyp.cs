/*
 * Media kind of a problem template attachment: Bild 0 or Video 1.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum ProblemVorlageMedienTyp
{
    [Description("Bild")]  Bild  = 0,
    [Description("Video")] Video = 1
}
