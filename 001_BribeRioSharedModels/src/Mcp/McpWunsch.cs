/*
 * Declares the request to set up or remove an Mcp entry, the reasons that attempt can fail, the
 * outcome and found state of an entry in a Ki configuration, and the three configuration forms:
 * two JSON layouts and TOML.
 */
using BribeRio.SharedModels.Mcp;

namespace BribeRio.SharedModels.Mcp;

public enum McpWunschAktion
{
    Einrichten,
    Entfernen,
}

public enum McpGrund
{
    /// <summary>
    /// Member 0, so a McpGrund that was never set means no reason.
    /// </summary>
    Keiner,
    DienstNichtErreichbar,
    NichtAngeboten,
    FassungUnlesbar,
    ZuAlt,
    FremdeQuelle,
    OhnePruefsumme,
    LadenFehlgeschlagen,
    InstallationFehlgeschlagen,
    StartetNicht,
    Abgebrochen,
    EntfernenFehlgeschlagen,
}

public enum KiAusgang
{
    Eingetragen,
    BereitsEingetragen,
    Ausgetragen,
    NichtEingetragen,
    Fremd,
    VonHand,
    Unlesbar,
    Fehler,
    NichtGefunden,
}

public enum KiKonfigForm
{
    JsonMcpServers,
    JsonServers,
    Toml,
}

public enum KiStand
{
    NichtGefunden,
    NichtEingetragen,
    Eingetragen,
    Anders,
    VonHand,
    Unlesbar,
}
