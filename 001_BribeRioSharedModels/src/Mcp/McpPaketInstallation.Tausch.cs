using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Update = BribeRio.SharedModels.Update.UpdateQuelle;

namespace BribeRio.SharedModels.Mcp;

/// <summary>Die Arbeit am Dateisystem: Entscheiden, Umbenennen, Zurücknehmen. Von außen nehmen Aufrufer nur <see cref="McpPaketInstallation.Installiere"/> wahr.</summary>
public static partial class McpPaketInstallation
{
	/// <summary>
	/// Tauscht das Paket ans Ziel und lässt nichts Fertiges halb zurück.
	///
	/// Die Reihenfolge ist die Sache: die <b>Einstiegsdateien</b> ziehen zuletzt, damit zwischen dem ersten
	/// und dem letzten Umbenennen kein neuer Einstieg neben alten Bibliotheken steht.
	/// </summary>
	private static (McpInstallErgebnis Ergebnis, TauschProtokoll Protokoll) Tausche(string quelle, string ziel, string stempel)
	{
		Directory.CreateDirectory(ziel);
		// Sorting by name after the entry-point split gives a fixed order between runs.
		var zuMachen = Directory.GetFiles(quelle, "*", SearchOption.AllDirectories)
			.OrderBy(d => IstEinstieg(d) ? 1 : 0)      // Bibliotheken zuerst, Einstieg zuletzt
			.ThenBy(d => d, StringComparer.OrdinalIgnoreCase)
			.ToList();

		var protokoll = new TauschProtokoll();
		var bereitsAktuell = 0;
		try
		{
			foreach (var datei in zuMachen)
			{
				var relativ = Path.GetRelativePath(quelle, datei);
				var ziel_datei = Path.Combine(ziel, relativ);

				if (File.Exists(ziel_datei))
				{
					// Unchanged files are skipped, so a file in use that did not change is never
					// moved.
					if (GleicherInhalt(datei, ziel_datei))
					{
						bereitsAktuell++;       // der Unterschied allein bewegt sich
						continue;
					}
					// Nicht überschreiben: das scheitert, sobald die Datei geladen ist.
					// Umbenennen räumt den Platz frei, gesperrt oder nicht.
					var sperrt = ziel_datei + AltKennung + stempel;
					// Move without overwrite throws if the target name exists; the per-run stamp
					// keeps old names apart.
					File.Move(ziel_datei, sperrt);
					protokoll.Umbenannt.Add((ziel_datei, sperrt));
				}
				Directory.CreateDirectory(Path.GetDirectoryName(ziel_datei)!);
				// The place was freed just above; if a file appears there anyway, the copy throws
				// and the whole swap rolls back.
				File.Copy(datei, ziel_datei, overwrite: false);
				protokoll.NeuAngelegt.Add(ziel_datei);
			}

			// Was im Ziel liegt und im Paket fehlt, wird ebenfalls beiseite umbenannt.
			var imPaket = zuMachen.Select(d => Path.GetRelativePath(quelle, d)).ToHashSet(StringComparer.OrdinalIgnoreCase);
			// The marker and earlier .alt- files are skipped, so leftovers from previous runs are
			// not renamed again.
			foreach (var vorhanden in Directory.GetFiles(ziel, "*", SearchOption.AllDirectories))
			{
				if (imPaket.Contains(Path.GetRelativePath(ziel, vorhanden)) || IstVerwaltet(vorhanden))
					continue;
				var weg = vorhanden + AltKennung + stempel;
				File.Move(vorhanden, weg);
				protokoll.Umbenannt.Add((vorhanden, weg));
			}

			// Ausgetauscht counts every copied file, including ones that had no predecessor at the
			// target.
			return (new McpInstallErgebnis(true, "", Ausgetauscht: protokoll.NeuAngelegt.Count, Unveraendert: bereitsAktuell), protokoll);
		}
		catch (Exception ex)
		{
			protokoll.Rueckbau();
			return (new McpInstallErgebnis(false, "Installation fehlgeschlagen, vorheriger Stand wiederhergestellt: " + ex.Message), null!);
		}
	}

	/// <summary>Was die Installation selbst führt: ihre Markierung und beiseite umbenannte <c>.alt-</c>-Dateien.</summary>
	private static bool IstVerwaltet(string pfad)
	{
		var name = Path.GetFileName(pfad);
		return name.Equals("mcp-paket.json", StringComparison.OrdinalIgnoreCase)
			|| name.Contains(AltKennung, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>Einstiegsdateien werden zuletzt gezogen — mit ihnen startet die ganze Anwendung.</summary>
	private static bool IstEinstieg(string pfad)
	{
		var name = Path.GetFileName(pfad);
		return name.Equals("BribeRio.Mcp.exe", StringComparison.OrdinalIgnoreCase)
			|| name.Equals("BribeRio.Mcp.dll", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>Inhaltsgleich: gleiche Länge <b>und</b> gleiche Prüfsumme.</summary>
	private static bool GleicherInhalt(string a, string b)
	{
		try
		{
			// Comparing lengths first avoids hashing files that already differ in size.
			if (new FileInfo(a).Length != new FileInfo(b).Length)
				return false;
			return Update.UpdateQuelle.Sha256Hex(a) == Update.UpdateQuelle.Sha256Hex(b);
		}
		catch
		{
			// A read error counts as different, so the file is moved aside and replaced rather
			// than skipped.
			return false;
		}
	}

	/// <summary>Was diese Installation am Ziel getan hat. Wird sie zurückgerollt, kommt der alte Dateistand zurück.</summary>
	private sealed class TauschProtokoll
	{
		public List<(string Ziel, string AltName)> Umbenannt { get; } = [];
		public List<string> NeuAngelegt { get; } = [];

		/// <summary>
		/// Copies are deleted first because each old file returns to the name a copy occupies;
		/// overwrite covers a copy that could not be deleted. Each step swallows its own error so
		/// one locked file does not stop the rest.
		/// </summary>
		public void Rueckbau()
		{
			// Neu Angelegtes zuerst weg, dann die Umbenennungen rückgängig.
			foreach (var neu in NeuAngelegt)
			{
				try { File.Delete(neu); } catch { }
			}
			foreach (var (ziel, altName) in Umbenannt)
			{
				try { File.Move(altName, ziel, overwrite: true); } catch { }
			}
		}
	}
}
