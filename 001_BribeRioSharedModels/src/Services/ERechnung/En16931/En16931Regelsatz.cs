using System.Xml.Linq;
using BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

namespace BribeRio.SharedModels.Services.ERechnung.En16931;

/// <summary>
/// Ein EN16931-Regelwerk (Stand <see cref="Stand"/>), als JSON-Ressource in der Assembly eingebettet.
/// Es besteht aus Namensräumen und Vorlagen. Jede Vorlage hat ein Muster, eine Priorität,
/// einen Kontext und Regeln (assert/report mit Test-Ausdruck, Flag und Text).
/// </summary>
internal sealed class En16931Regelsatz {
	/// <summary>
	/// Loaded on first access only. If Lade throws, Lazy keeps and rethrows that exception on every
	/// later access.
	/// </summary>
	private static readonly Lazy<En16931Regelsatz> CiiLazy = new(() => Lade("EN16931-CII"));
	private static readonly Lazy<En16931Regelsatz> UblLazy = new(() => Lade("EN16931-UBL"));
	/// <summary>Das CII-Regelwerk.</summary>
	public static En16931Regelsatz Cii => CiiLazy.Value;
	/// <summary>Das UBL-Regelwerk.</summary>
	public static En16931Regelsatz Ubl => UblLazy.Value;

	private static En16931Regelsatz Lade(string name) {
		using var s = typeof(En16931Regelsatz).Assembly.GetManifestResourceStream("BribeRio.En16931." + name)
			?? throw new InvalidOperationException("Regelwerk " + name + " fehlt in der Assembly.");
		using var doc = System.Text.Json.JsonDocument.Parse(s);
		var wurzel = doc.RootElement;
		var ns = new Dictionary<string, XNamespace>(StringComparer.Ordinal);
		foreach (var n in wurzel.GetProperty("namensraeume").EnumerateObject()) ns[n.Name] = n.Value.GetString()!;
		var vorlagen = new List<Vorlage>();
		// Der Kontext ist ein Muster: Alternativen durch |, ausserhalb von Klammern
		// und Quotes — siehe TeileMuster.
		foreach (var r in wurzel.GetProperty("vorlagen").EnumerateArray()) {
			var v = new Vorlage { Muster = r.GetProperty("muster").GetString()!, Prioritaet = r.GetProperty("prioritaet").GetDouble() };
			foreach (var a in TeileMuster(r.GetProperty("kontext").GetString()!))
				// Relative Kontexte gelten überall im Dokument (Präfix //).
				v.Treffer.Add(XpParser.Lies(a.StartsWith('/') ? a : "//" + a, ns));
			foreach (var rv in r.GetProperty("regeln").EnumerateArray()) {
				var test = rv.GetProperty("test").GetString()!;
				var id = rv.GetProperty("id").GetString()!;
				XpAusdruck a;
				// Parse errors are wrapped with the rule id so a broken rule can be found in the
				// resource.
				try { a = XpParser.Lies(test, ns); }
				catch (XpFehler ex) { throw new InvalidOperationException("Regel " + id + " in " + name + " nicht lesbar: " + ex.Message, ex); }
				v.Regeln.Add(new Zusicherung {
					Id = id,
					Flag = rv.GetProperty("flag").GetString() ?? "fatal",
					Bericht = rv.GetProperty("art").GetString() == "report",
					Text = rv.GetProperty("text").GetString() ?? "",
					Test = a });
			}
			vorlagen.Add(v);
		}
		return new En16931Regelsatz(name, wurzel.GetProperty("stand").GetString() ?? "", ns, vorlagen);
	}

	private readonly List<Vorlage> _vorlagen;
	public string Name { get; }
	public string Stand { get; }
	public IReadOnlyDictionary<string, XNamespace> Namensraeume { get; }
	public IReadOnlyList<(string Id, string Flag, string Text)> Regeln { get; }

	private En16931Regelsatz(string name, string stand, Dictionary<string, XNamespace> ns, List<Vorlage> vorlagen) {
		Name = name; Stand = stand; Namensraeume = ns;
		// Vorlagen nach absteigender Priorität.
		_vorlagen = vorlagen.OrderByDescending(v => v.Prioritaet).ToList();
		Regeln = _vorlagen.SelectMany(v => v.Regeln).Select(r => (r.Id, r.Flag, r.Text)).ToList();
	}

	/// <summary>
	/// Teilt ein Kontext-Muster an | in seine Alternativen; ein | innerhalb von Klammern
	/// oder Quotes trennt nicht.
	/// </summary>
	internal static IEnumerable<string> TeileMuster(string kontext) {
		int tiefe = 0, start = 0; char quote = '\0';
		for (int i = 0; i < kontext.Length; i++) {
			char c = kontext[i];
			// Inside quotes only the matching closing quote counts, so "a[@x='|'] | b" splits into
			// "a[@x='|']" and "b".
			if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
			if (c is '"' or '\'') quote = c;
			else if (c is '(' or '[') tiefe++;
			else if (c is ')' or ']') tiefe--;
			else if (c == '|' && tiefe == 0) { yield return kontext.Substring(start, i - start).Trim(); start = i + 1; }
		}
		// An empty context or a trailing | yields an empty alternative.
		yield return kontext.Substring(start).Trim();
	}

	/// <summary>Prüft das Dokument: je Knoten alle Regeln der Vorlagen, deren Kontext ihn trifft.</summary>
	public List<En16931Verstoss> Pruefe(XpDokument dok) {
		var verstoesse = new List<En16931Verstoss>();
		// Je Muster wird ein Knoten nur von der ersten Vorlage geprüft, die ihn trifft.
		var an = new Dictionary<string, HashSet<XObject>>(StringComparer.Ordinal);
		var start = new XpKontext(dok.Dokument, 1, 1, dok, null, true);
		foreach (var v in _vorlagen) {
			if (!an.TryGetValue(v.Muster, out var gesehen)) an[v.Muster] = gesehen = new HashSet<XObject>();
			// With several alternatives the same node can match more than once; the seen set at
			// the check below drops the repeats.
			var knoten = v.Treffer.Count == 1 ? v.Treffer[0].Werte(start) : dok.Sortiert(v.Treffer.SelectMany(t => t.Werte(start)));
			foreach (var o in knoten) {
				// A node is checked only once per pattern. Templates run in descending priority,
				// so the highest-priority template wins and lower ones with the same pattern skip
				// that node. Results that are not XObject are ignored.
				if (o is not XObject x || !gesehen.Add(x)) continue;
				var k = new XpKontext(x, 1, 1, dok, null, false);
				foreach (var r in v.Regeln) {
					bool wahr;
					try { wahr = Xp.Wahr(r.Test.Werte(k)); }
					catch (XpFehler ex) { throw new En16931Abbruch(r.Id, ex); }
					// A report fires when its test is true, an assert when its test is false.
					if (r.Bericht ? wahr : !wahr) verstoesse.Add(new En16931Verstoss(r.Id, r.Flag, x, r.Text));
				}
			}
		}
		return verstoesse;
	}

	private sealed class Vorlage {
		public string Muster = "";
		public double Prioritaet;
		public List<XpAusdruck> Treffer = new();
		public List<Zusicherung> Regeln = new();
	}

	private sealed class Zusicherung {
		public string Id = "", Flag = "", Text = "";
		public bool Bericht;
		public XpAusdruck Test = null!;
	}
}
