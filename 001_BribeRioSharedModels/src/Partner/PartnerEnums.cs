/*
 * Enumerations for partner relations: audit actions, partnership status, sync result and sync
 * direction, all with explicit numbers. Only PartnerStatus carries JSON attributes: Newtonsoft's
 * StringEnumConverter writes it as text and uses its EnumMember values, so Aktiv appears as
 * "aktiv". The other enums have no converter on the type, so they are written as numbers unless
 * serializer settings say otherwise.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BribeRio.SharedModels.Partner
{
    /// <summary>Aktion eines Partner-Protokolleintrags.</summary>
    public enum AuditAktion
    {
        PartnerAngefragt = 0,
        PartnerBestaetigt = 1,
        PartnerAbgelehnt = 2,
        PartnerWiderrufen = 3,
        FreigabeErteilt = 4,
        FreigabeEntzogen = 5,
        BestandSynchronisiert = 6,
        TokenRotiert = 7,
        ZugriffVerweigert = 8,
        PartnerAbgelaufen = 9,
        FreigabeGeaendert = 10
    }

    /// <summary>Status einer Partnerschaft; wird als Text serialisiert.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PartnerStatus
    {
        /// <summary>
        /// The EnumMember value, not the member name, is the JSON text for this status.
        /// </summary>
        [EnumMember(Value = "angefragt")]
        Angefragt = 0,
        [EnumMember(Value = "aktiv")]
        Aktiv = 1,
        [EnumMember(Value = "abgelehnt")]
        Abgelehnt = 2,
        [EnumMember(Value = "widerrufen")]
        Widerrufen = 3,
        [EnumMember(Value = "abgelaufen")]
        Abgelaufen = 4
    }

    /// <summary>Ergebnis eines Abgleichs mit einem Partner.</summary>
    public enum SyncErgebnis
    {
        Erfolgreich = 0,
        TeilweiseErfolgreich = 1,
        Fehlgeschlagen = 2,
        Konflikt = 3,
        Abgebrochen = 4
    }

    /// <summary>Richtung eines Abgleichs.</summary>
    public enum SyncRichtung
    {
        Push = 0,
        Pull = 1
    }
}
