/*
 * Converts between the OSS configuration state and its table row: Packe writes the registrations
 * and establishments as JSON strings into the row, and Entpacke reads them back through Lies. Null
 * lists given to Packe are written as "[]", which Lies reads back as empty lists, so a round trip
 * never yields null collections. FirmaId and the change stamp live only on the row and do not
 * reach the state.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Packt den OSS-Konfigurationsstand in die Zeile von oss_konfiguration (Register und
    /// Niederlassungen als JSON) und liest ihn wieder aus.
    /// </summary>
    public static class OssKonfigurationsMapper
    {
        /// <summary>
        /// Ohne Zeile gilt der leere Stand (OSS aus). Die Steuersatzregeln stehen nicht im Stand.
        /// </summary>
        public static OssKonfigurationsStand Entpacke(OssKonfiguration? zeile, IReadOnlyList<VatRateRule> regeln)
        {
            // Without a row, OssAktiv and VierAugenPflicht stay false, but both lists are still
            // set so callers can enumerate them.
            if (zeile == null)
                return new OssKonfigurationsStand
                {
                    Registrierungen = new List<OssRegistration>(),
                    Niederlassungen = new List<VatEstablishment>()
                };

            return new OssKonfigurationsStand
            {
                OssAktiv = zeile.OssAktiv,
                VierAugenPflicht = zeile.VierAugenPflicht,
                Registrierungen = Lies<OssRegistration>(zeile.RegistrierungenJson),
                Niederlassungen = Lies<VatEstablishment>(zeile.NiederlassungenJson)
            };
        }

        public static OssKonfiguration Packe(OssKonfigurationsStand stand, int firmaId, string benutzer, DateTime jetzt)
        {
            if (stand == null) throw new ArgumentNullException(nameof(stand));
            return new OssKonfiguration
            {
                FirmaId = firmaId,
                OssAktiv = stand.OssAktiv,
                VierAugenPflicht = stand.VierAugenPflicht,
                RegistrierungenJson = JsonConvert.SerializeObject(stand.Registrierungen ?? new List<OssRegistration>()),
                NiederlassungenJson = JsonConvert.SerializeObject(stand.Niederlassungen ?? new List<VatEstablishment>()),
                GeaendertAm = jetzt,
                GeaendertVon = benutzer
            };
        }

        /// <summary>
        /// Blank text and a JSON literal null both yield an empty list; malformed JSON throws from
        /// JsonConvert.
        /// </summary>
        private static List<T> Lies<T>(string? json)
            => string.IsNullOrWhiteSpace(json)
                ? new List<T>()
                : JsonConvert.DeserializeObject<List<T>>(json) ?? new List<T>();
    }
}
