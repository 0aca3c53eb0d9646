/*
 * Kommen is 0, so an unset value reads as Kommen; Gehen is 1.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>Kommen/Gehen einer Zeitbuchung.</summary>
public enum ZeitbuchungTyp
{
    [Description("Kommen")]   Kommen = 0,
    [Description("Gehen")]    Gehen  = 1,
}
