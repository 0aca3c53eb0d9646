/*
 * Builds the JSON payloads for saving a purchase order header and its lines, and reads the save
 * function's reply into an id, a version and the line ids. Both payload builders serialize through
 * WieDerClient and then set Id themselves. Konflikt turns a PostgREST error body with one of two
 * codes into a conflict exception and returns null for anything else.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Einkauf;
using Supabase.Postgrest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.Database.Einkauf
{
    public static class EinkaufVorgangJson
    {
        public static JObject Kopf(EinkaufBestellung kopf)
        {
            if (kopf == null) throw new ArgumentNullException(nameof(kopf));
            var j = WieDerClient(EinkaufKalendertage.FuerSchreiben(kopf));
            // Overwrites whatever Id the serializer produced.
            j["Id"] = kopf.Id;
            return j;
        }

		public static JArray Positionen(IEnumerable<EinkaufBestellPosition> positionen)
		{
			if (positionen == null) throw new ArgumentNullException(nameof(positionen));
			var liste = new JArray();
			foreach (var p in positionen)
			{
				var j = WieDerClient(p);
				j["Id"] = p.Id;
				liste.Add(j);
			}
			return liste;
		}

		public static EinkaufVorgangGespeichert LiesErgebnis(string json)
		{
			var j = JObject.Parse(json ?? throw new InvalidOperationException(
				"einkauf_vorgang_speichern hat nichts geantwortet."));
			// A reply without an id throws; a missing version becomes 0 and a missing positionen
			// array becomes an empty list.
			var id = j.Value<int?>("id") ?? throw new InvalidOperationException(
				"einkauf_vorgang_speichern hat keine Kennung genannt.");
			var version = j.Value<int?>("version") ?? 0;
			var positionen = j["positionen"] as JArray;
			return new EinkaufVorgangGespeichert(
				id,
				version,
				positionen?.Select(p => p.Value<int>()).ToList() ?? new List<int>());
		}

		public static EinkaufVorgangKonfliktException Konflikt(string rumpf, Exception inner = null)
		{
			try
			{
				// A body that is not a JSON object, or that fails to parse, yields null.
				if (JToken.Parse(rumpf ?? string.Empty) is not JObject j) return null;
				var code = j.Value<string>("code");
				if (code != "PT409" && code != "P0002") return null;
				return EinkaufVorgangKonfliktException.AusMeldung(j.Value<string>("message"), inner);
			}
			catch (JsonException) { return null; }
		}

		private static JObject WieDerClient(object modell)
		{
			// Serializes with the Postgrest client settings, reads the result back into a
			// dictionary, serializes it again and loads it. With DateParseHandling.None, date
			// strings stay strings, and FloatParseHandling.Decimal reads numbers as decimal, not
			// double.
			var einst = Supabase.Postgrest.Client.SerializerSettings();
			((PostgrestContractResolver)einst.ContractResolver).SetState(false, false, false);
			einst.DateParseHandling = DateParseHandling.None;
			einst.FloatParseHandling = FloatParseHandling.Decimal;
			var roh = JsonConvert.SerializeObject(modell, einst);
			using var l = new JsonTextReader(new System.IO.StringReader(JsonConvert.SerializeObject(
				JsonConvert.DeserializeObject<Dictionary<string, object>>(roh, einst), einst)))
			{
				DateParseHandling = DateParseHandling.None,
				FloatParseHandling = FloatParseHandling.Decimal
			};
			return JObject.Load(l);
		}
    }
}
