namespace BribeRio.SharedModels.Kontenplan;

/// <summary>
/// Ein Konto aus dem kanontol-Bereich des Kontenplans,
/// als Listentreiber geladen – ohne die Details der Einzelkonto-Maske.
/// </summary>
public sealed record KontenplanKonto(
	string Nummer,
	string Name,
	KontenplanKontoart Art,
	KontenplanKontotyp Typ,
	IReadOnlyList<decimal?> Steuersaetze,
	string Beschreibung,
	string Bereich,
	string? Funktion = null,
	long? KontaktId = null,
	string? KontaktNummer = null,
	string? Ort = null,
	string? Sammelkonto = null,
	bool Bebucht = false)
{
	/// <summary>
	/// Die Liste zeigt bewusst die/den Beschreibung/Bereich – bei
	/// unbearbeiteten Konten ist das aber der interne Bereich-Code (A-Code).
	/// </summary>
	public string Anzeigetext =>
		!string.IsNullOrWhiteSpace(Beschreibung) ? Beschreibung : Bereich;

	/// <summary>
	/// Uses the same whitespace test as Anzeigetext, so a Beschreibung of only spaces counts as
	/// absent. Whenever this is false, Anzeigetext shows the Bereich code instead.
	/// </summary>
	public bool HatBeschreibung => !string.IsNullOrWhiteSpace(Beschreibung);
}

/// <summary>
/// Eine Personenkonten-Seite: Gesamtzahl + ein Fenster fester Breite.
/// </summary>
public sealed record KontenplanPersonenSeite(long Gesamt, IReadOnlyList<KontenplanPersonenzeile> Zeilen);

/// <summary>Eine Personenkonten-Zeile; Nummer = Kontaktnummer + Debitoren-/Kreditorenoffset.</summary>
public sealed record KontenplanPersonenzeile(
	long Nummer,
	KontenplanKontoart Art,
	long KontaktId,
	string Name,
	string KontaktNummer,
	string Ort,
	bool Bebucht);

/// <summary>
/// Kennzahlen der abschließenden Ergänzung: was in der Abschlussroutine neu
/// aufgelaufen ist, plus der Schalter – der vollständige Neuaufbau braucht ihn bewusst.
/// „Voll" = der Bestand ist leer oder startet mit der kanontol-Bereichsdatei; eine
/// angelegte Summenkontenstruktur (Datenherkunft-README) gilt als Bestand und blockiert.
/// </summary>
public sealed record KontenplanErgaenzung(int DebitorenNeu, int KreditorenNeu, bool Voll)
{
	/// <summary>
	/// Counts only the newly added accounts, for example 3 Debitoren plus 2 Kreditoren gives 5.
	/// Voll has no effect on it, so it can be 0 while Voll is true.
	/// </summary>
	public int Gesamt => DebitorenNeu + KreditorenNeu;
}
