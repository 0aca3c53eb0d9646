/*
 * Chart-of-accounts choice; the Description of SKR03 marks it as the standard option.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum Kontenrahmen
{
    [Description("SKR 03 (Standard)")]
    SKR03,

    [Description("SKR 04")]
    SKR04
}
