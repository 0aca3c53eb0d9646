using System;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
	/// <summary>
	/// Die Datenbank kennt das Protokoll der Inventur-Kampagne noch nicht; das
	/// Wiederöffnen ist erst nach der Migration möglich.
	/// </summary>
	public sealed class InventurProtokollNichtVerfuegbarException : InvalidOperationException
	{
		/// <summary>
		/// The message says the campaign keeps working; only reopening depends on the migration.
		/// </summary>
		public const string Meldung = "Die Datenbank kennt das Protokoll der Inventur-Kampagne noch nicht (Migration 246 fehlt). Die Kampagne funktioniert weiter; wieder öffnen lässt sie sich erst danach.";

		public InventurProtokollNichtVerfuegbarException( Exception? innere = null )
			: base(Meldung, innere)
		{
		}

		/// <summary>
		/// Ist die Meldung dieselbe wie für ein FEHLENDES Objekt?  <c>PGRST204</c> ist etwas
		/// anderes – eine fehlende SPALTE derselben Tabelle, das heißt eine Migration, die
		/// nur halb eingespielt wurde.
		/// </summary>
		public static bool IstFehlend( string? meldung )
		{
			if ( string.IsNullOrWhiteSpace(meldung) )
				return false;

			// Checked first: PGRST204 wins even if the text also contains one of the codes below,
			// because a missing column is not a missing object.
			if ( meldung.Contains("PGRST204", StringComparison.Ordinal) )
				return false;

			// Only messages that name the log table or the reopen function count. Any other
			// missing object stays a normal error.
			if ( !(meldung.Contains("inventur_kampagne_protokoll",      StringComparison.OrdinalIgnoreCase)
				  || meldung.Contains("inventur_kampagne_wieder_oeffnen", StringComparison.OrdinalIgnoreCase)) )
				return false;

			// PostgREST codes for a missing table or function, Postgres codes for a missing
			// relation or function, plus plain-text phrases in English and German.
			return meldung.Contains("PGRST205", StringComparison.Ordinal)
				 || meldung.Contains("PGRST202", StringComparison.Ordinal)
				 || meldung.Contains("42P01",    StringComparison.Ordinal)
				 || meldung.Contains("42883",    StringComparison.Ordinal)
				 || meldung.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
				 || meldung.Contains("could not find the", StringComparison.OrdinalIgnoreCase)
				 || meldung.Contains("Ungültiger Objektname", StringComparison.OrdinalIgnoreCase)
				 || meldung.Contains("Invalid object name",   StringComparison.OrdinalIgnoreCase);
		}
	}
}
