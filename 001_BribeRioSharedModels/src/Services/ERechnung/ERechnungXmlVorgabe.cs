/*
 * A single XML preset, UBL; it starts at 1, so the default value 0 has no name.
 */
namespace BribeRio.SharedModels.Services.ERechnung;

public enum ERechnungXmlVorgabe
{
    Ubl = 1
}
