/*
 * Carries a text key together with any number of accompanying values.
 */
namespace BribeRio.Installer.Services;

public sealed record TextBaustein(string Schluessel, params object[] Werte);
