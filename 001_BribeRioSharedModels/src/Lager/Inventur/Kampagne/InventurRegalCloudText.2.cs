namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
	/// <summary>
	/// Die Darstellung eines Regals in den Cloud-Texten.
	/// <para>
	/// Zwei Formen, eine Quelle: <see cref="Anzeige"/> ist die sichtbare Anzeige mit
	/// „Regal“-Etikett, <see cref="Sortierung"/> das Format <c>Gebäude|Regal</c>.
	/// </para>
	/// </summary>
	public static class InventurRegalCloudText
	{
		/// <summary>
		/// Die Grenze der Cloud-Spalten; längere Texte werden hier gekürzt.
		/// </summary>
		public const int Maximum = 80;

		/// <summary>
		/// Die sichtbare Anzeige, wahlweise mit Gebäude. Ohne Regal <c>''</c>.
		/// </summary>
		public static string Anzeige( InventurRegalSchluessel? schluessel, bool mitGebaeude )
		{
			// IstOhneRegal yields an empty string even if a building is set.
			if ( schluessel is null || schluessel.IstOhneRegal )
				return "";

			string regal = schluessel.Regal.Length > 0 ? $"Regal {schluessel.Regal}" : "";
			// Example: Gebaeude "A", Regal "3" gives "A · Regal 3". With no Regal it gives just
			// "A". Without mitGebaeude and no Regal it gives an empty string.
			string kernFeld = mitGebaeude && schluessel.Gebaeude.Length > 0
				? regal.Length > 0
					? $"{schluessel.Gebaeude} · {regal}"
					: schluessel.Gebaeude
				: regal;

			// Die Spaltenlänge gibt die Länge vor, nicht das Menü.
			return kernFeld.Length > Maximum ? kernFeld[..Maximum] : kernFeld;
		}

		/// <summary>Das Format <c>Gebäude|Regal</c>.</summary>
		public static string Sortierung( InventurRegalSchluessel? schluessel )
		{
			if ( schluessel is null || schluessel.IstOhneRegal )
				return "";

			// Always has exactly one separator, even with an empty building, for example "|3".
			// Truncating can cut the Regal part off.
			string format = $"{schluessel.Gebaeude}|{schluessel.Regal}";
			// Die Spaltenlänge gibt die Länge vor, nicht das Menü.
			return format.Length > Maximum ? format[..Maximum] : format;
		}
	}
}
