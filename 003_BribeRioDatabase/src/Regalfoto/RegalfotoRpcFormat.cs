/*
 * Builds the JSON request for the database routine regalfoto_speichern and reads back its answers.
 * BaueAuftrag turns a save request into one JObject, using Spalten to copy the column-mapped
 * properties of new storage locations and their history, and AlsText serialises it compactly.
 * LiesErgebnis parses the reply into a RegalfotoSpeicherErgebnis and writes the new ids back into
 * the drafts. It must therefore receive the same request object that BaueAuftrag was given, so
 * that the keys match. LiesBild and LiesWahrheitswert read single-value replies, unwrapping a
 * one-element array the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Regalfoto;
using Supabase.Postgrest.Attributes;
using static BribeRio.SharedModels.Lager.Regalfoto.RegalfotoSpeicherStatus;

namespace BribeRio.Database.Regalfoto
{
    /// <summary>
    /// Formatiert Speicheraufträge und Antworten des zentralen Datenbank-Vorgangs.
    /// </summary>
    public static class RegalfotoRpcFormat
    {
        /// <summary>
        /// These words are compared exactly, case included, by the switch in LiesErgebnis; any
        /// other word from the database makes LiesErgebnis throw.
        /// </summary>
        public const string StatusGespeichert = "gespeichert";
        public const string StatusBereitsGespeichert = "bereits_gespeichert";
        public const string StatusKonflikt = "konflikt";
        public const string StatusDublette = "dublette";
        public const string StatusUngueltig = "ungueltig";

        public static JObject BaueAuftrag(RegalfotoSpeicherauftrag auftrag, int firmaId)
        {
            if (auftrag == null) throw new ArgumentNullException(nameof(auftrag));

            // A null list becomes an empty array, so "neue_lagerorte" and "markierungen" are
            // always present in the request.
            var neueLagerorte = new JArray();
            foreach (var eintrag in auftrag.NeueLagerorte ?? new List<RegalfotoNeuerLagerort>())
            {
                // The key ties each draft to markings that carry the same
                // neuer_lagerorte_schluessel and to the "angelegte_lagerorte" entries of the
                // reply. A missing history is sent as the columns of a fresh LagerplatzHistorie.
                neueLagerorte.Add(new JObject
                {
                    ["schluessel"] = eintrag.Schluessel,
                    ["ort"] = Spalten(eintrag.Ort),
                    ["historie"] = Spalten(eintrag.Historie ?? new LagerplatzHistorie())
                });
            }

            var markierungen = new JArray();
            foreach (var markierung in auftrag.Markierungen ?? new List<RegalfotoMarkierungEingabe>())
            {
                // An id of zero or below is sent as JSON null, and so is a blank key, so the
                // database never sees a placeholder id such as 0.
                markierungen.Add(new JObject
                {
                    ["lagerort_id"] = markierung.LagerortId.HasValue && markierung.LagerortId.Value > 0
                        ? (JToken)markierung.LagerortId.Value : JValue.CreateNull(),
                    ["neuer_lagerort_schluessel"] = string.IsNullOrWhiteSpace(markierung.NeuerLagerortSchluessel)
                        ? JValue.CreateNull() : (JToken)markierung.NeuerLagerortSchluessel,
                    ["x_rel"] = markierung.XRel,
                    ["y_rel"] = markierung.YRel,
                    ["breite_rel"] = markierung.BreiteRel,
                    ["hoehe_rel"] = markierung.HoeheRel,
                    ["ebene"] = markierung.Ebene.HasValue ? (JToken)markierung.Ebene.Value : JValue.CreateNull(),
                    ["fach"] = markierung.Fach.HasValue ? (JToken)markierung.Fach.Value : JValue.CreateNull(),
                    ["sortierung"] = markierung.Sortierung
                });
            }

            // The Guid is written in "D" form (hyphenated, no braces). Images travel as Base64
            // text, and null stays null. A blank hash becomes null, and any other hash is trimmed.
            return new JObject
            {
                ["firma_id"] = firmaId,
                ["vorgang_id"] = auftrag.VorgangId.ToString("D"),
                ["foto_id"] = auftrag.FotoId.HasValue ? (JToken)auftrag.FotoId.Value : JValue.CreateNull(),
                ["erwarteter_aenderungsstand"] = auftrag.ErwarteterAenderungsstand,
                ["lager_id"] = auftrag.LagerId.HasValue && auftrag.LagerId.Value > 0 ? (JToken)auftrag.LagerId.Value : JValue.CreateNull(),
                ["gebaeude"] = Text(auftrag.Gebaeude),
                ["regal"] = Text(auftrag.Regal),
                ["titel"] = auftrag.Titel ?? string.Empty,
                ["beschreibung"] = Text(auftrag.Beschreibung),
                ["bild_base64"] = auftrag.Bild == null ? JValue.CreateNull() : (JToken)Convert.ToBase64String(auftrag.Bild),
                ["vorschau_base64"] = auftrag.Vorschau == null ? JValue.CreateNull() : (JToken)Convert.ToBase64String(auftrag.Vorschau),
                ["bild_breite"] = auftrag.BildBreite,
                ["bild_hoehe"] = auftrag.BildHoehe,
                ["inhalt_sha256"] = string.IsNullOrWhiteSpace(auftrag.InhaltSha256)
                    ? JValue.CreateNull() : (JToken)auftrag.InhaltSha256.Trim(),
                ["neue_lagerorte"] = neueLagerorte,
                ["markierungen"] = markierungen
            };
        }

        /// <summary>
        /// Throws on a missing request, an empty reply, reply text that is not valid JSON, or an
        /// unknown status. On success it also changes the drafts in the request itself.
        /// </summary>
        public static RegalfotoSpeicherErgebnis LiesErgebnis(
            string antwort, RegalfotoSpeicherauftrag auftrag, int firmaId)
        {
            if (auftrag == null) throw new ArgumentNullException(nameof(auftrag));
            if (string.IsNullOrWhiteSpace(antwort))
                throw new InvalidOperationException(
                    "regalfoto_speichern lieferte keine Antwort.");

            var token = JToken.Parse(antwort);
            // Eine TABLE-Funktion kommt als JSONB-Array; eine skalare Funktion als Objekt.
            if (token is JArray liste && liste.Count == 1) token = liste[0];
            if (!(token is JObject objekt))
                throw new InvalidOperationException(
                    "regalfoto_speichern lieferte kein JSON-Objekt.");

            // A missing "status" casts to null and falls into the default arm, which throws.
            var statusWort = (string)objekt["status"];
            var status = statusWort switch
            {
                StatusGespeichert => Gespeichert,
                StatusBereitsGespeichert => BereitsGespeichert,
                StatusKonflikt => Konflikt,
                StatusDublette => Dublette,
                StatusUngueltig => Ungueltig,
                _ => throw new InvalidOperationException(
                    "regalfoto_speichern: unbekannter Status '" + statusWort + "'.")
            };

            // Numbers that are missing or JSON null become 0. Grund stays null when absent.
            var ergebnis = new RegalfotoSpeicherErgebnis
            {
                Status = status,
                FotoId = (int?)objekt["foto_id"] ?? 0,
                Aenderungsstand = (int?)objekt["aenderungsstand"] ?? 0,
                Bildversion = (int?)objekt["bildversion"] ?? 0,
                Grund = (string)objekt["grund"]
            };
            if (objekt["dubletten_namen"] is JArray namen)
                ergebnis.DublettenNamen = namen.Select(n => (string)n ?? string.Empty).ToList();

            // New locations are only taken over when IstErfolg holds, even if the reply also lists
            // them in other cases.
            if (ergebnis.IstErfolg && objekt["angelegte_lagerorte"] is JArray angelegt)
            {
                var zuordnung = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var e in angelegt.OfType<JObject>())
                {
                    var schluessel = (string)e["schluessel"];
                    var id = (int?)e["id"];
                    // Entries without a key, or with an id of zero or below, are skipped. If a key
                    // appears twice, the later id wins.
                    if (schluessel != null && id.HasValue && id.Value > 0)
                        zuordnung[schluessel] = id.Value;
                }

                foreach (var entwurf in auftrag.NeueLagerorte ?? new List<RegalfotoNeuerLagerort>())
                {
                    // Drafts the database did not report stay unchanged and are not added to the
                    // result.
                    if (!zuordnung.TryGetValue(entwurf.Schluessel, out var id)) continue;

                    // The draft's own Ort object receives the id and the company, and that same
                    // instance goes into the result. The caller's request is therefore changed in
                    // place.
                    entwurf.Ort.Id = id;
                    entwurf.Ort.FirmaId = firmaId;
                    if (entwurf.Historie != null) entwurf.Historie.LagerortId = id;
                    ergebnis.AngelegteLagerorte.Add(entwurf.Ort);
                }
            }
            return ergebnis;
        }

        public static byte[] LiesBild(string antwort)
        {
            // A blank reply and a JSON null both yield null rather than an empty array.
            if (string.IsNullOrWhiteSpace(antwort)) return null;

            var token = JToken.Parse(antwort);
            if (token is JArray liste && liste.Count == 1) token = liste[0];
            if (token.Type == JTokenType.Null) return null;

            var text = (string)token;
            // Convert.FromBase64String throws a FormatException on text that is not valid Base64.
            return string.IsNullOrWhiteSpace(text) ? null : Convert.FromBase64String(text);
        }

        public static bool LiesWahrheitswert(string antwort)
        {
            // Only a real JSON boolean true gives true. The string "true", the number 1 and an
            // empty reply all give false.
            if (string.IsNullOrWhiteSpace(antwort)) return false;
            var token = JToken.Parse(antwort);
            if (token is JArray liste && liste.Count == 1) token = liste[0];
            return token.Type == JTokenType.Boolean && (bool)token;
        }

        /// <summary>
        /// Copies only public, readable instance properties that carry a Column attribute, keyed by
        /// the column name. Primary-key properties are left out, so the request never sets the
        /// row's key.
        /// </summary>
        public static JObject Spalten(object modell)
        {
            if (modell == null) throw new ArgumentNullException(nameof(modell));

            var objekt = new JObject();
            foreach (var eigenschaft in modell.GetType()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var spalte = eigenschaft.GetCustomAttribute<ColumnAttribute>();
                if (spalte == null ||
                    eigenschaft.GetCustomAttribute<PrimaryKeyAttribute>() != null ||
                    !eigenschaft.CanRead)
                {
                    continue;
                }
                objekt[spalte.ColumnName] = Wert(eigenschaft.GetValue(modell));
            }
            return objekt;
        }

        private static JToken Text(string wert) =>
            wert == null ? JValue.CreateNull() : (JToken)wert;

        /// <summary>
        /// Dates become ISO round-trip text in UTC, Guids use the "D" form and enums their Int32
        /// value. Everything else goes through JToken.FromObject.
        /// </summary>
        private static JToken Wert(object wert) => wert switch
        {
            null => JValue.CreateNull(),
            DateTime zeit => AlsUtcText(zeit),
            DateTimeOffset versetzteZeit => versetzteZeit.UtcDateTime.ToString(
                "O", CultureInfo.InvariantCulture),
            Guid id => id.ToString("D"),
            Enum aufzaehlung => Convert.ToInt32(aufzaehlung, CultureInfo.InvariantCulture),
            _ => JToken.FromObject(wert)
        };

        private static string AlsUtcText(DateTime zeit)
        {
            // A Local time is converted to UTC. An Unspecified time keeps its clock reading and is
            // only relabelled as UTC, so 10:00 unspecified is sent as 10:00Z.
            var utc = zeit.Kind == DateTimeKind.Local ? zeit.ToUniversalTime()
                : DateTime.SpecifyKind(zeit, DateTimeKind.Utc);
            return utc.ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formatting.None writes the request without indentation or line breaks.
        /// </summary>
        public static string AlsText(JObject auftrag) =>
            auftrag.ToString(Formatting.None);
    }
}
