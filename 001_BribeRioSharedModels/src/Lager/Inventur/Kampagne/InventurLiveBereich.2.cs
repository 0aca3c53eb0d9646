using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
	/// <summary>
	/// Wie frisch ein Live-Stand ist – aus Zeitstempeln gerechnet. Dieser Code setzt
	/// keine Zeitstempel und veröffentlicht nichts; er wertet sie nur aus.
	/// </summary>
	public static class InventurLiveBereich
	{
		/// <summary>
		/// Wie lange nach der letzten Zählung ein Stand noch als „aktiv“ gilt.
		/// </summary>
		public static readonly TimeSpan AktivFenster = TimeSpan.FromMinutes(3);

		/// <summary>
		/// Grenze in Sekunden für die Anzeige «gerade eben».
		/// </summary>
		public const int GeradeEbenSekunden = 10;

		/// <summary>
		/// Liegt <paramref name="zuletztUtc"/> innerhalb des Fensters
		/// <see cref="AktivFenster"/>? Ein älterer Stand gilt als <b>nicht</b> aktiv, ein
		/// Zeitpunkt in der Zukunft als aktiv. <b>Noch nie gelesen</b> (<c>null</c>) ist
		/// nicht aktiv.
		/// </summary>
		public static bool IstAktiv(DateTime? zuletztUtc, DateTime jetztUtc)
			=> Alter(zuletztUtc, jetztUtc).Aktiv;
		/// <summary>
		/// Das Alter einer Zählung für die Anzeige: „gerade eben“, in Sekunden oder in
		/// gerundeten Minuten; außerhalb des Fensters der Standardwert.
		/// </summary>
		public static InventurLiveAlter Alter( DateTime? zuletztUtc, DateTime jetztUtc )
		{
			// Never counted (null) returns the default value, which means not active.
			if ( zuletztUtc is not { } zu )
				return default;

			// Beide Zeitpunkte in UTC vergleichen.
			TimeSpan alter = AlsUtc(jetztUtc) - AlsUtc(zu);
			// A timestamp in the future, for example from clock skew, is clamped to zero and shows
			// as "just now".
			if ( alter < TimeSpan.Zero )
				alter = TimeSpan.Zero;

			// Strictly greater: an age of exactly 3:00 still counts as active.
			if ( alter > AktivFenster )
				return default;

			// Examples: 9.9 s gives "just now" with 0; 45 s gives 45 seconds; 150 s is 2.5 minutes
			// and rounds away from zero to 3.
			if ( alter.TotalSeconds < GeradeEbenSekunden )
				return new InventurLiveAlter(true, true, true, 0);

			if ( alter.TotalSeconds < 60 )
				return new InventurLiveAlter(true, false, true, (int)alter.TotalSeconds);

			return new InventurLiveAlter(true, false, false,
				(int)Math.Round(alter.TotalMinutes, MidpointRounding.AwayFromZero));
		}
		// ===============================================================
		// Mehrere Plätze auf einem Regal
		// ===============================================================

		/// <summary>
		/// Der <b>jüngste Stand je Regal</b> aus der Platzmenge.
		/// <para>
		/// Berücksichtigt werden nur freigegebene Plätze, deren aktuelle Sitzung in
		/// <paramref name="jeSitzung"/> einen Stand hat. Regale ohne Stand bleiben mit
		/// <c>null</c> enthalten.
		/// </para>
		/// </summary>
		public static IReadOnlyDictionary<InventurRegalSchluessel, DateTime?> JeRegal(
			IEnumerable<InventurKampagnenPlatzStand> plaetze,
			IReadOnlyDictionary<int, DateTime?>? jeSitzung)
		{
			// Every shelf seen gets a key, even with no count, so callers can tell "no count" from
			// "unknown shelf".
			Dictionary<InventurRegalSchluessel, DateTime?> je = new();

			foreach ( InventurKampagnenPlatzStand platz in plaetze ?? Enumerable.Empty<InventurKampagnenPlatzStand>() )
			{
				if ( !je.ContainsKey(platz.Regal) )
					je[platz.Regal] = null;

				// A missing jeSitzung map is not an error. All shelves then simply stay null.
				if ( !platz.IstFreigegeben || jeSitzung is null )
					continue;

				if ( !jeSitzung.TryGetValue(platz.AktuelleSitzung.Id, out DateTime? stand) || stand is null )
					continue;

				// Keeps the latest timestamp. On a tie, the value already stored stays.
				if ( je[platz.Regal] is { } bisher && stand.Value <= bisher )
					continue;

				je[platz.Regal] = stand;
			}

			return je;
		}
		/// <summary>
		/// Wie viele der <paramref name="regale"/> sind jetzt noch aktiv – <b>ein Regal zählt
		/// einmal</b>. Regale ohne Stand zählen nicht.
		/// </summary>
		public static int AktiveRegale(
			IEnumerable<InventurRegalSchluessel> regale,
			IReadOnlyDictionary<InventurRegalSchluessel, DateTime?> zuletztJeRegal,
			DateTime jetztUtc )
			=> (regale ?? Enumerable.Empty<InventurRegalSchluessel>())
				.Count(r => zuletztJeRegal is not null
							 && zuletztJeRegal.TryGetValue(r, out DateTime? zu)
							 && IstAktiv(zu, jetztUtc));

		/// <summary>
		/// Der jüngste noch aktive Stand unter den <paramref name="regale"/>, ohne das Regal
		/// zu nennen; <c>null</c>, wenn keines aktiv ist.
		/// </summary>
		public static DateTime? JuengsteAktive(
			IEnumerable<InventurRegalSchluessel> regale,
			IReadOnlyDictionary<InventurRegalSchluessel, DateTime?> zuletztJeRegal,
			DateTime jetztUtc )
		{
			DateTime? juengste = null;

			foreach ( InventurRegalSchluessel regal in regale ?? Enumerable.Empty<InventurRegalSchluessel>() )
			{
				// Shelves that are unknown, have no count, or are too old for the window are
				// skipped, never counted as the latest.
				if ( zuletztJeRegal is null
					 || !zuletztJeRegal.TryGetValue(regal, out DateTime? zu)
					 || zu is not { } stand
					 || !IstAktiv(stand, jetztUtc) )
					continue;

				if ( juengste is { } bisher && stand <= bisher )
					continue;

				juengste = stand;
			}

			return juengste;
		}

		/// <summary>
		/// Unspecified is taken to be UTC as it stands and is not shifted. Local is converted using
		/// the machine's time zone.
		/// </summary>
		private static DateTime AlsUtc( DateTime wert ) => wert.Kind switch
		{
			DateTimeKind.Utc   => wert,
			DateTimeKind.Local => wert.ToUniversalTime(),
			_                  => DateTime.SpecifyKind(wert, DateTimeKind.Utc)
		};
	}
}
