/*
 * AusgestelltGebucht is 0 and so the default; StornoReko is 1.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>Status eines Stornos.</summary>
public enum StornoStatus
{
    [Description("Ausgestellt / Gebucht")]
    AusgestelltGebucht = 0,
    [Description("StornoReko")]
    StornoReko = 1,
}
