/*
 * Output formats for label templates: three PDF page sizes numbered 0 to 2, and ZPL as 3.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>Ausgabeformat für QR‑Label‑Vorlagen.</summary>
public enum LabelFormat
{
    [Description("PDF 10×15 cm")]
    Pdf10x15 = 0,

    [Description("PDF A6")]
    PdfA6 = 1,

    [Description("PDF A4")]
    PdfA4 = 2,

    [Description("ZPL (Zebra)")]
    Zpl = 3
}
