/*
 * Three e-invoice output formats: XRechnung as UBL or CII, and EN 16931 CII.
 */
namespace BribeRio.SharedModels.Services.ERechnung;

public enum ERechnungAusgabe
{
    XRechnungUbl,
    XRechnungCii,
    En16931Cii
}
