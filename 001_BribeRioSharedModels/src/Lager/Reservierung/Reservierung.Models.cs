namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Fachliche Zeile eines Dokuments, die eine Bestandsbindung braucht.
/// <see cref="Schluessel"/> ist STABIL: Angebot = Auftrag = Lieferung = Rechnung.
/// Wandelt sich das Dokument (Angebot -> Auftrag -> Lieferung -> Rechnung), bleibt
/// der Schluessel derselbe.
/// Der Index dient nur der Anzeige; als Schluessel wird immer
/// <see cref="Schluessel"/> verwendet.
/// </summary>
public sealed record ReservierungsPositionsBedarf(
	string Schluessel,
	int Index,
	int ProduktId,
	decimal MengeBeleg,
	decimal Menge,
	int? LagerortVorgabeId = null,
	decimal GeliefertStart = 0m);

/// <summary>
/// Auftrag eines Nummernkreis-Dokuments an das bestandsseitige Werkzeug, seinen
/// Reservierungsstatus abzugleichen.
/// </summary>
public sealed class ReservierungsAbgleichAuftrag
{
	/// <summary>
	/// Plain int with no check here; an omitted value yields 0.
	/// </summary>
	public int FirmaId { get; init; }

	/// <summary>Der zum Zeitpunkt des Laufs GELESENE Dokumentenstatus.</summary>
	public string BelegTyp { get; init; } = "";

	/// <summary>
	/// Null means the request has no id. BelegNummer defaults to an empty string rather than null,
	/// so code reading both must handle a missing id and an empty number separately.
	/// </summary>
	public int? BelegId { get; init; }

	public string BelegNummer { get; init; } = "";

	/// <summary>
	/// The type does not enforce DateTimeKind. The Utc in the name is the only marker, and null is
	/// allowed.
	/// </summary>
	public DateTime? BelegDatumUtc { get; init; }

	/// <summary>
	/// Defaults to false when omitted from the initializer, so such a request carries the inactive
	/// state. InaktivGrund is then the only place for a reason and stays empty otherwise.
	/// </summary>
	public bool Aktiv { get; init; }

	public Guid VorgangId { get; init; }

	/// <summary>
	/// Nullable, while BenutzerName defaults to an empty string, so either can be missing without
	/// the other.
	/// </summary>
	public Guid? BenutzerId { get; init; }

	/// <summary>Nur bei Deaktivierung mitgegeben, sonst leer.</summary>
	public string InaktivGrund { get; init; } = "";

	/// <summary>
	/// Die vom Abgleich angewandte Ursache, z.B. <c>beleg_aktiv</c> bzw.
	/// <c>beleg_geloescht</c>.
	/// </summary>
	public string Ursache { get; init; } = "";

	/// <summary>
	/// Textuelle Kennung des ausloesenden Benutzers.
	/// </summary>
	public string BenutzerName { get; init; } = "";

	/// <summary>
	/// Die Zeilen des Dokuments. Immer der VOLLSTAENDIGE Stand: der Abgleich gleicht
	/// IMMER das ganze Dokument zugleich ab.
	/// </summary>
	public IReadOnlyList<ReservierungsPositionsBedarf> Positionen { get; init; }
		= Array.Empty<ReservierungsPositionsBedarf>();
}

/// <summary>
/// Menge einer Zeile, die an einem konkreten Bestand hängt.
/// Zuteilungen sind immer konkret zu einem Lagerort.
/// </summary>
public sealed record ReservierungsZuteilungsStand(int LagerortId, decimal Menge);

/// <summary>
/// Stand einer Bedarfszeile nach dem Abgleich.
/// </summary>
public sealed record ReservierungsPositionsStand(
	string Schluessel,
	int ProduktId,
	int Index,
	decimal MengeBeleg,
	decimal Bestellt,
	decimal Geliefert,
	decimal Offen,
	decimal Reserviert,
	decimal Ungedeckt,
	bool Aktiv,
	string InaktivGrund,
	int? LagerortVorgabeId,
	IReadOnlyList<ReservierungsZuteilungsStand> Zuteilungen)
{
	/// <summary>True, wenn eine aktive Zeile nicht voll gedeckt ist.</summary>
	public bool HatLuecke => Aktiv && Ungedeckt > 0m;
}

/// <summary>
/// Eine Zeile, bei der die Behebung NICHT zugeteilt werden konnte.
/// </summary>
public sealed record ReservierungsUebergangen(string Schluessel, string Grund);

/// <summary>
/// Ergebnis des Abgleichs.
/// </summary>
public sealed class ReservierungsAbgleichErgebnis
{
	/// <summary>
	/// True = die Migration fuer Bestandsbindung fehlt.
	/// </summary>
	public bool MigrationFehlt { get; init; }

	/// <summary>
	/// Status des Laufs, z.B. <c>migration_fehlt</c>.
	/// </summary>
	public string Status { get; init; } = "";

	/// <summary>Der Stand nach der Behebung.</summary>
	public IReadOnlyList<ReservierungsPositionsStand> Positionen { get; init; }
		= Array.Empty<ReservierungsPositionsStand>();

	/// <summary>Luecken, die NICHT geschlossen werden konnten.</summary>
	public IReadOnlyList<ReservierungsUebergangen> Uebergangen { get; init; }
		= Array.Empty<ReservierungsUebergangen>();

	/// <summary>Abgleich ohne vorhandene Migration.</summary>
	public static ReservierungsAbgleichErgebnis OhneMigration()
		=> new()
		{
			Status = "migration_fehlt",
			MigrationFehlt = true,
		};
}
