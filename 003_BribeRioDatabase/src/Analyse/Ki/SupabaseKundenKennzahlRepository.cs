/*
 * Computes customer key figures for one company with a single Supabase RPC call and maps the reply
 * back onto the caller's column keys. BerechneAsync forwards the figures the server computes
 * directly. It replaces ABC class and activity status with hidden base requests, and
 * KundenKennzahlAbleitungen turns those base results into classes locally. ParseAntwort turns the
 * JSON reply into per-key customer value maps, error texts and activity base rows, and needs no
 * network. Only the keys of the original requests appear in the result; the base columns are used
 * internally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using BribeRio.Database.SupabaseRepository;

namespace BribeRio.Database.Analyse.Ki
{
    /// <summary>
    /// Kennzahlen-Schicht gegen Supabase via RPC: ruft die Funktion
    /// <c>kunden_kennzahlen</c> auf. ABC-Klasse und Aktivitaetsstatus werden aus
    /// mitgelieferten Basen (<c>_basis_umsatz_jahr</c>, <c>_basis_aktivitaet</c>)
    /// abgeleitet. Die reine Interpretation der RPC-Antwort ist getrennt, damit sie
    /// ohne Netzwerk testbar ist.
    /// </summary>
    public sealed class SupabaseKundenKennzahlRepository : IKundenKennzahlRepository
    {
        private readonly DatabaseSupabase _db;

        public SupabaseKundenKennzahlRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        public async System.Threading.Tasks.Task<KundenKennzahlErgebnis> BerechneAsync(
            IReadOnlyList<KundenKennzahlAnforderung> anforderungen,
            int firmaId, DateTime jetzt,
            System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            // ABC und Aktivitaetsstatus werden nicht direkt angefordert, sondern aus
            // der Umsatzbasis des Jahres bzw. der Aktivitaetsbasis abgeleitet.
            bool abc = anforderungen.Any(a => a.Kennzahl == "abc_klasse");
            // Any() means several requests for the same derived figure still add each base request
            // only once.
            bool aktivitaet = anforderungen.Any(a => a.Kennzahl == "aktivitaets_status");
            var cloudAnforderungen = new List<object>();
            // Each forwarded request keeps its SpaltenKey as schluessel, and the reply is looked
            // up by that key further down, so the server must answer under schluessel.
            foreach (var a in anforderungen.Where(a => a.Kennzahl != "abc_klasse"
                                                       && a.Kennzahl != "aktivitaets_status"))
                cloudAnforderungen.Add(new
                {
                    kennzahl = a.Kennzahl,
                    schluessel = a.SpaltenKey,
                    parameter = a.Parameter
                });
            // Both derivations read the current year's revenue base, so it is requested when
            // either one is asked for.
            if (abc || aktivitaet)
                cloudAnforderungen.Add(new
                {
                    kennzahl = "umsatz_netto",
                    schluessel = "_basis_umsatz_jahr",
                    parameter = new Dictionary<string, string>
                    {
                        ["zeitraum"] = "dieses_jahr"
                    }
                });
            // The activity status also needs the appointment dates per customer, which this base
            // request supplies with no parameters.
            if (aktivitaet)
                cloudAnforderungen.Add(new
                {
                    kennzahl = "aktivitaets_basis",
                    schluessel = "_basis_aktivitaet",
                    parameter = new Dictionary<string, string>()
                });
            string antwort;
            try
            {
                var rpcParameter = new Dictionary<string, object>();
                rpcParameter["p_firma_id"] = firmaId;
                rpcParameter["p_anforderungen"] = cloudAnforderungen;
                // The server receives UTC, while the unconverted jetzt is later handed to the
                // activity derivation.
                rpcParameter["p_jetzt"] = jetzt.ToUniversalTime();
                var rpc = await _db.Client.Rpc("kunden_kennzahlen", rpcParameter);
                antwort = rpc?.Content;
            }
            catch (Exception ex)
            {
                // Every failure of the call surfaces as NotSupportedException carrying only the
                // message text, so callers must catch that type; the original exception is not
                // attached.
                throw new System.NotSupportedException(
                    "Kunden-Kennzahlen konnten in der Cloud nicht berechnet werden: " + ex.Message);
            }
            // A null response or null content is parsed as an empty object, which yields an empty
            // result with no errors.
            var geparst = ParseAntwort(antwort ?? "{}");
            var werte = geparst.Werte;
            var basisTermine = geparst.BasisTermine;
            var uebernommen = new Dictionary<string, IReadOnlyDictionary<int, object>>();
            // Requests are handled in their original order; a later request with the same
            // SpaltenKey overwrites an earlier one, and a key the server did not answer is left
            // out of Werte.
            foreach (var a in anforderungen)
                if (a.Kennzahl == "abc_klasse")
                    uebernommen[a.SpaltenKey] = KundenKennzahlAbleitungen
                        .AbcKlassen(BasisUmsatz(werte));
                else if (a.Kennzahl == "aktivitaets_status")
                    uebernommen[a.SpaltenKey] = KundenKennzahlAbleitungen
                        .Aktivitaet(basisTermine, BasisUmsatz(werte), jetzt);
                else if (werte.TryGetValue(a.SpaltenKey, out var zeilen))
                    uebernommen[a.SpaltenKey] = zeilen;
            // The server's error texts are passed through unchanged next to the values.
            return new KundenKennzahlErgebnis
            {
                Stand = DateTime.Now,
                Werte = uebernommen,
                Fehler = geparst.Fehler
            };
        }

        /// <summary>
        /// Die Umsatzbasis je Kunde aus der RPC-Antwort; fehlende Werte zaehlen als 0.
        /// </summary>
        private static Dictionary<int, decimal> BasisUmsatz(
            IReadOnlyDictionary<string, Dictionary<int, object>> werte)
            => werte.TryGetValue("_basis_umsatz_jahr", out var basis)
                ? basis.ToDictionary(kv => kv.Key,
                    kv => kv.Value == null ? 0m
                        : Convert.ToDecimal(kv.Value))
                : new Dictionary<int, decimal>();

        /// <summary>
        /// Reine Interpretation der RPC-Antwort:
        /// {"werte": {"kennzahl": [{"kunde_id": n, "wert": x}]},
        ///  "fehler": {"schluessel": "text"}}.
        /// Testbar ohne Netzwerk.
        /// </summary>
        public static (Dictionary<string, Dictionary<int, object>> Werte,
                       Dictionary<string, string> Fehler,
                       List<(int Kunde, DateTime Erster, DateTime Letzter, DateTime? Vorletzter,
                             int Anzahl)> BasisTermine)
            ParseAntwort(string json)
        {
            // Empty or whitespace input becomes an empty object, so the three collections come
            // back empty.
            var wurzel = JObject.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var werte = new Dictionary<string, Dictionary<int, object>>();
            var basisTermine = new List<(int Kunde, DateTime Erster, DateTime Letzter,
                                         DateTime? Vorletzter, int Anzahl)>();
            // If "werte" is absent, the loop body never runs.
            foreach (var eintrag in (JObject)wurzel["werte"] ?? new JObject())
            {
                // Die Aktivitaetsbasis reist nicht als Kennzahlspalte, sondern als
                // Liste der Termindaten je Kunde.
                if (eintrag.Key == "_basis_aktivitaet")
                {
                    // Each activity row needs kunde_id, erster, letzter and anzahl; only
                    // vorletzter may be missing or JSON null, and then becomes null.
                    foreach (var z in (JArray)eintrag.Value ?? new JArray())
                        basisTermine.Add(((int)z["kunde_id"],
                            (DateTime)z["erster"], (DateTime)z["letzter"],
                            z["vorletzter"] != null && z["vorletzter"].Type != JTokenType.Null
                                ? (DateTime?)z["vorletzter"] : (DateTime?)null,
                            (int)z["anzahl"]));
                    // Skipping the rest keeps the appointment base out of werte, so BasisUmsatz
                    // and the column lookup never see it.
                    continue;
                }
                var zeilen = new Dictionary<int, object>();
                foreach (var z in (JArray)eintrag.Value ?? new JArray())
                {
                    var wert = z["wert"];
                    // A missing or JSON-null wert is stored as null, and BasisUmsatz later counts
                    // that as 0; otherwise the raw JValue content is kept. For example,
                    // {"kunde_id": 7, "wert": 12.5} gives 7 → 12.5 as double. A repeated kunde_id
                    // keeps its last value.
                    zeilen[(int)z["kunde_id"]] = wert == null || wert.Type == JTokenType.Null
                        ? (object)null : ((JValue)wert).Value;
                }
                werte[eintrag.Key] = zeilen;
            }
            var fehler = new Dictionary<string, string>();
            foreach (var eintrag in (JObject)wurzel["fehler"] ?? new JObject())
                fehler[eintrag.Key] = eintrag.Value?.ToString() ?? "";
            return (werte, fehler, basisTermine);
        }
    }
}
