/*
 * QR code lifecycle statuses, implicitly numbered from 0 (Neu) to 7 (Deaktiviert); inserting a
 * member renumbers every member after it.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum QrCodeStatus
{
    [Description("Neu")]
    Neu,

    [Description("Unzugeordnet")]
    Unzugeordnet,

    [Description("Gedruckt")]
    Gedruckt,

    [Description("Zugeordnet")]
    Zugeordnet,

    [Description("Aktiv")]
    Aktiv,

    [Description("Archiviert")]
    Archiviert,

    [Description("Ersetzt")]
    Ersetzt,

    [Description("Deaktiviert")]
    Deaktiviert
}
