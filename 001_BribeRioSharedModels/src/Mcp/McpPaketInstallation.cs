using System.IO.Compression;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Installiert ein BribeRio-für-Claude-Paket <b>ins selbe Verzeichnis</b>, ohne Dateien zu überschreiben.
///
/// Dateien am Ziel können im Gebrauch sein, solange Claude läuft. Deshalb gilt:
/// <list type="bullet">
/// <item><b>Wo nichts fehlt, wird nichts berührt.</b> Liegt eine Datei schon mit diesem Inhalt am Ziel,
/// bleibt sie unangetastet und zählt als unverändert. Nur der Unterschied bewegt sich.</item>
/// <item><b>Was sich bewegt, wird umbenannt, nicht überschrieben.</b> Der neue Name
/// macht den Platz frei, gesperrt oder nicht.</item>
/// <item><b>Die Startprobe prüft die ausführbare Datei am Ziel.</b> Misslingt sie, kommt der vorherige
/// Stand zurück.</item>
/// </list>
/// </summary>
public static partial class McpPaketInstallation
{
	private const string AltKennung = ".alt-";

	/// <summary><paramref name="startProbe"/> prüft den Einstieg nach dem Tausch; misslingt die Probe, wird zurückgerollt.</summary>
	public static McpInstallErgebnis Installiere(string zipPfad, string zielOrdner, string version, string sha256,
		string? quelle = null, Func<string, bool>? startProbe = null)
	{
		if (Update.VersionsVergleich.Lies(version) is null)
			return new McpInstallErgebnis(false, $"Die Fassung „{version}“ ist nicht lesbar.");
		if (Update.VersionsVergleich.IstNeuer("0.3.0", version))
			return new McpInstallErgebnis(false,
				$"Fassung {version} ist zu alt (mindestens 0.3.0) und wird nicht installiert.");
		if (!File.Exists(zipPfad))
			return new McpInstallErgebnis(false, "Das Paket fehlt.");
		// The checksum is checked before anything is unpacked, so a damaged archive never reaches
		// the target folder.
		if (!Update.UpdateQuelle.Sha256Passt(zipPfad, sha256))
			return new McpInstallErgebnis(false, "Das Paket ist beschädigt oder unvollständig (Prüfsumme SHA-256 stimmt nicht).");

		var ziel = Path.GetFullPath(zielOrdner);
		var eltern = Path.GetDirectoryName(ziel)!;
		Directory.CreateDirectory(eltern);

		// Das Auspacken schreibt neben das Ziel, nicht hinein.
		var staging = Path.Combine(eltern, ".mcp-neu-" + Guid.NewGuid().ToString("N")[..8]);
		try
		{
			ZipFile.ExtractToDirectory(zipPfad, staging);
			// Archives that wrap everything in one top folder are read from one level down.
			var uebergabe = PaketWurzel(staging);

			if (!File.Exists(Path.Combine(uebergabe, "BribeRio.Mcp.exe"))
				|| !File.Exists(Path.Combine(uebergabe, "BribeRio.Mcp.dll")))
				return new McpInstallErgebnis(false, "Im Paket fehlt BribeRio.Mcp.exe oder BribeRio.Mcp.dll.");

			// This stamp suffixes every file moved aside in this run; the four random hex
			// characters keep two runs within the same second apart.
			var protokoll = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..4];
			var (ergebnis, tausch) = Tausche(uebergabe, ziel, protokoll);
			if (!ergebnis.Erfolg)
				return ergebnis;

			// The probe runs against the swapped-in executable at the target, not the staged copy.
			if (startProbe is not null && !startProbe(McpPaketOrte.Exe(ziel)))
			{
				tausch.Rueckbau();
				return new McpInstallErgebnis(false,
					$"Fassung {version} startet nicht und wurde nicht installiert; der vorherige Stand ist wiederhergestellt.",
					StartetNicht: true);
			}

			// The marker is written only after the probe passed, so a rolled-back install keeps
			// the previous state description. The checksum is stored trimmed and lowercased.
			new McpPaketStand(version, sha256?.Trim().ToLowerInvariant(), DateTime.Now.ToString("yyyy-MM-dd HH:mm"), quelle).Schreibe(ziel);

			// Old files still held by a running process stay behind and are reported instead of
			// failing the install.
			var rest = AlteDateienAufraeumen(ziel);
			return ergebnis with
			{
				Meldung = "BribeRio für Claude " + version + " ist installiert.",
				AlteDateienNochInBenutzung = rest > 0,
			};
		}
		catch (Exception ex)
		{
			return new McpInstallErgebnis(false, "Installation fehlgeschlagen: " + ex.Message);
		}
		finally
		{
			try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
		}
	}

	/// <summary>Entfernt, was dem Paket gehört. Was noch in Benutzung ist, wird gemeldet statt abgebrochen.</summary>
	public static McpInstallErgebnis Entferne(string zielOrdner)
	{
		if (!Directory.Exists(zielOrdner))
			return new McpInstallErgebnis(true, "Nicht installiert.");
		// The marker goes first, so Lies reports no installation even if locked files remain; if
		// it cannot be deleted, no other file is touched.
		try { File.Delete(McpPaketOrte.Marker(zielOrdner)); }
		catch (Exception ex) { return new McpInstallErgebnis(false, "Entfernen fehlgeschlagen: " + ex.Message); }

		var rest = 0;
		foreach (var datei in Directory.EnumerateFiles(zielOrdner, "*", SearchOption.AllDirectories))
		{
			try { File.Delete(datei); }
			catch { rest++; }            // noch in Benutzung
		}
		// The folder is removed only when every file went; otherwise the remaining files keep it.
		try { if (rest == 0) Directory.Delete(zielOrdner, true); }
		catch { }

		return rest == 0
			? new McpInstallErgebnis(true, "BribeRio für Claude wurde entfernt.")
			: new McpInstallErgebnis(true, $"Entfernt; {rest} Datei(en) sind noch in Benutzung und verschwinden nach dem Beenden von Claude.",
				AlteDateienNochInBenutzung: true);
	}

	/// <summary>Löscht beiseite umbenannte alte Dateien; gibt zurück, wie viele davon noch gesperrt sind.</summary>
	public static int AlteDateienAufraeumen(string zielOrdner)
	{
		if (!Directory.Exists(zielOrdner))
			return 0;
		var rest = 0;
		foreach (var datei in Directory.EnumerateFiles(zielOrdner, "*" + AltKennung + "*", SearchOption.AllDirectories))
		{
			try { File.Delete(datei); }
			catch { rest++; }
		}
		return rest;
	}

	private static string PaketWurzel(string staging)
	{
		// Liegt im Archiv nur ein einziger Ordner und keine Datei, ist dieser Ordner die Paket-Wurzel.

		var uebergabe = staging;
		// Only a top level with no files and exactly one folder moves the root down; anything else
		// keeps the staging folder as root.
		if (Directory.GetFiles(uebergabe).Length == 0)
		{
			var kinder = Directory.GetDirectories(uebergabe);
			if (kinder is { Length: 1 })
				uebergabe = kinder[0];
		}
		return uebergabe;
	}
}
