/*
 * Builds a JSON-serializable record of a stock-chain state at the moment a decision is made. Aus
 * copies the state's reasons, hints, chain references and articles into new lists.
 * EntscheidungFuer picks the decision from the state and two flags. AlsLinkMeta wraps the record
 * under the key "lager". Enums are written as their names rather than numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BribeRio.SharedModels.Lager.Belegkette
{
    /// <summary>
    /// Was am Lager von einer Regelung übrig bleibt, die einen Beleg
    /// WEGNIMMT oder ABTRENNT.
    ///
    /// Die Bestätigung trägt, was das Lager am Entscheidungszeitpunkt gewogen
    /// hat: Stünde die Begründung später, wäre sie dann dem geänderten Beleg
    /// zugeordnet, nicht der Entscheidung.
    /// </summary>
    public sealed class BelegketteLagerDokumentation
    {
        [JsonProperty("art")]
        [JsonConverter(typeof(StringEnumConverter))]
        public BelegketteLagerart Art { get; set; }

        [JsonProperty("entscheidung")]
        [JsonConverter(typeof(StringEnumConverter))]
        public BelegketteLagerEntscheidung Entscheidung { get; set; }

        /// <summary>
        /// Aus sets this to null rather than an empty list when the state has no reasons; Hinweise
        /// and Artikel follow the same rule.
        /// </summary>
        [JsonProperty("gruende", ItemConverterType = typeof(StringEnumConverter))]
        public List<BelegketteLagerGrund> Gruende { get; set; }

        [JsonProperty("hinweise", ItemConverterType = typeof(StringEnumConverter))]
        public List<BelegketteLagerHinweis> Hinweise { get; set; }

        /// <summary>
        /// Die Referenz des Abgangsbelegs, dessen Buchung die Regelung
        /// übernimmt. Fehlt die Nummer, bleibt das Feld leer.
        /// </summary>
        [JsonProperty("abgangAus")]
        public string AbgangAus { get; set; }

        /// <summary>Alle Referenzen der Kette zum Zeitpunkt der
        /// Regelung.</summary>
        [JsonProperty("referenzen")]
        public List<string> Referenzen { get; set; }

        /// <summary>Die Artikel zum Zeitpunkt der Regelung.</summary>
        [JsonProperty("artikel")]
        public List<BelegketteLagerArtikel> Artikel { get; set; }

        /// <summary>
        /// Takes the zeitpunkt passed to Aus, not the current clock, so the caller fixes the
        /// decision time.
        /// </summary>
        [JsonProperty("ermitteltAm")]
        public DateTime ErmitteltAm { get; set; }

        public static BelegketteLagerDokumentation Aus(
            BelegketteLagerstand stand, BelegketteLagerEntscheidung entscheidung, DateTime zeitpunkt)
        {
            // A null state throws here, whereas EntscheidungFuer answers a null state with
            // KlaerungOffen instead.
            if (stand == null)
            {
                throw new ArgumentNullException("stand");
            }
            // ToList and the Select projection build new collections and article objects, so the
            // record keeps the values as they were at this call. AbgangAus is filled only for a
            // positive AbgangAusNr; null, 0 or a negative number leaves it null.
            BelegketteLagerDokumentation d = new BelegketteLagerDokumentation
            {
                Art = stand.Art,
                Entscheidung = entscheidung,
                Gruende = stand.Gruende.Count > 0 ? stand.Gruende.ToList() : null,
                Hinweise = stand.Hinweise.Count > 0 ? stand.Hinweise.ToList() : null,
                AbgangAus = stand.AbgangAusNr is int nr && nr > 0
                    ? StornoLagerRueckbuchung.AbgangsReferenz(nr) : null,
                Referenzen = stand.KettenReferenzen.ToList(),
                Artikel = stand.Artikel.Count > 0
                    ? stand.Artikel.Select(a => new BelegketteLagerArtikel
                    {
                        ProduktId = a.ProduktId,
                        Soll = a.Soll,
                        Netto = a.Netto,
                    }).ToList()
                    : null,
                ErmitteltAm = zeitpunkt,
            };
            return d;
        }

        public static BelegketteLagerEntscheidung EntscheidungFuer(
            BelegketteLagerstand stand, bool stornoUndNeu, bool ersatzrechnung)
        {
            // The checks run in order of priority. A state that is unclear wins over one that is
            // not booked, which wins over ersatzrechnung. For example, a state that is not booked
            // gives KeineBuchung even when ersatzrechnung is true.
            if (stand == null || stand.IstUnklar)
            {
                return BelegketteLagerEntscheidung.KlaerungOffen;
            }
            if (stand.IstNichtGebucht)
            {
                return BelegketteLagerEntscheidung.KeineBuchung;
            }
            if (ersatzrechnung)
            {
                return BelegketteLagerEntscheidung.ErsatzrechnungUebernimmt;
            }
            // With neither flag set, the result is Ruecknahme.
            return stornoUndNeu
                ? BelegketteLagerEntscheidung.UebergabeAnErsatzrechnung
                : BelegketteLagerEntscheidung.Ruecknahme;
        }

        /// <summary>Das JSON für <c>meta.lager</c> der Notiz.</summary>
        public string AlsLinkMeta()
        {
            // The output has the form {"lager":{"art":...,"entscheidung":...}}, using the
            // JsonProperty names declared above.
            return JsonConvert.SerializeObject(new Dictionary<string, object> { ["lager"] = this });
        }
    }

    public sealed class BelegketteLagerArtikel
    {
        [JsonProperty("produkt")]
        public int ProduktId { get; set; }

        [JsonProperty("soll")]
        public int Soll { get; set; }

        [JsonProperty("netto")]
        public int Netto { get; set; }
    }
}
