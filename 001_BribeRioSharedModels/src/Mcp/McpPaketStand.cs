using System.Text.Json;
using BribeRio.SharedModels.Update;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Was von BribeRio für Claude installiert ist: die Fassung, der Prüfsummen-Wert des Pakets, wann und
/// woher es kam.
/// Die Lesung darf irren, ohne dass ein Fehler daraus wird: alles Unlesbare gilt als unbekannt.
/// </summary>
public sealed record McpPaketStand(string Version, string Sha256, string InstalliertAm, string? Quelle)
{
	/// <summary>Liest den Stand; <see langword="null"/>, wenn das Paket unvollständig oder von Fremden ist.</summary>
	public static McpPaketStand? Lies(string ordner)
	{
		try
		{
			var marker = McpPaketOrte.Marker(ordner);
			// Without the executable a marker alone counts as no installation, so a half-removed
			// folder reads as unknown.
			if (!File.Exists(marker) || !File.Exists(McpPaketOrte.Exe(ordner)))
				return null;
			using var doc = JsonDocument.Parse(File.ReadAllText(marker));
			var wurzel = doc.RootElement;
			if (wurzel.ValueKind != JsonValueKind.Object)
				return null;
			var version = Zeichenkette(wurzel, "version");
			// An unreadable version makes the whole state unknown; the other fields may be missing
			// and then become null or empty.
			if (VersionsVergleich.Lies(version) is null)
				return null;
			var sha = Zeichenkette(wurzel, "sha256");
			return new McpPaketStand(version, sha, Zeichenkette(wurzel, "installiertAm") ?? "", Zeichenkette(wurzel, "quelle"));
		}
		catch { return null; }   // kein Marker, kaputtes JSON, kein Feld: das heißt unbekannt
	}

	internal void Schreibe(string ordner)
	{
		var marker = McpPaketOrte.Marker(ordner);
		// The marker is written to a side file and then moved over the old one, so an interrupted
		// write leaves the previous marker intact.
		var neu = marker + ".neu";
		File.WriteAllText(neu, JsonSerializer.Serialize(new { version = Version, sha256 = Sha256, installiertAm = InstalliertAm, quelle = Quelle },
			new JsonSerializerOptions { WriteIndented = true }));
		File.Move(neu, marker, true);
	}

	/// <summary>
	/// A field of another JSON type, such as a number or null, reads as null, the same as a missing
	/// field.
	/// </summary>
	private static string? Zeichenkette(JsonElement wurzel, string name)
		=> wurzel.TryGetProperty(name, out var feld) && feld.ValueKind == JsonValueKind.String ? feld.GetString() : null;
}

/// <summary>
/// Ausgang der Installation. Ausgetauschte und unveränderte Dateien werden getrennt gezählt —
/// eine Zahl allein verschweigt, welches der beiden passiert ist.
/// </summary>
public sealed record McpInstallErgebnis(
	bool Erfolg,
	string Meldung,
	int Ausgetauscht = 0,
	int Unveraendert = 0,
	bool AlteDateienNochInBenutzung = false,
	bool StartetNicht = false);
