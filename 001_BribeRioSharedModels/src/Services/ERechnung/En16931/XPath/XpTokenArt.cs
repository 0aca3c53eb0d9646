/*
 * Token kinds, and tokens carrying their text and source offset.
 */
namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

internal enum XpTokenArt { Name, Text, Zahl, Variable, Symbol, Ende }

internal readonly record struct XpToken(XpTokenArt Art, string Wert, int Stelle);
