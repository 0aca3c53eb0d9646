/*
 * A single PDF preset, EN 16931; it starts at 1, so the default value 0 has no name.
 */
namespace BribeRio.SharedModels.Services.ERechnung;

public enum ERechnungPdfVorgabe
{
    En16931 = 1
}
