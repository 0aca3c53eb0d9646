/*
 * Parcel statuses numbered in steps of ten, from Offen 0 to Versendet 40, leaving gaps between the
 * values.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum PaketStatus
{
    [Description("Offen")]          Offen          = 0,
    [Description("Gepackt")]        Gepackt        = 10,
    [Description("Label erstellt")] LabelErstellt  = 20,
    [Description("Label storniert")] LabelStorniert = 30,
    [Description("Versendet")]      Versendet      = 40,
}
