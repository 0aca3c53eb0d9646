namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Produktliste lesen/vorschauen (UI visualisiert)
/// </summary>
public sealed record ProduktlisteLesenAuftrag
{
    public Guid   Id              { get; init; }
    /// <summary>
    /// Nullable, so an unset flag stays distinguishable from an explicit false; this record applies
    /// no default of its own.
    /// </summary>
    public bool?  Vorschau        { get; init; }
    /// <summary>
    /// No range is enforced here, so zero or negative row counts pass through unchanged.
    /// </summary>
    public int?   VorschauZeilen  { get; init; }
}

/// <summary>
/// Zeile der Produktlisten-Übersicht. Enthält bewusst nur die Listenfelder – nicht den
/// JSON-Bundle-Inhalt und nicht Anzeige-Felder, die erst beim Lesen feststehen
/// (Leser*in, Abschnittsanzahl, Spaltenliste).
/// </summary>
public sealed record ProduktlisteKurz
{
    public Guid       Id                  { get; init; }
    public string     Name                { get; init; } = "";
    public int        Version             { get; init; }
    public bool       ZeitplanAktiv       { get; init; }
    /// <summary>Kanonischer Steuerungsstring (Zeitplan.Serialisieren-Format), Fehlen = "".</summary>
    public string     Zeitplan            { get; init; } = "";
    /// <summary>
    /// Nullable, so a missing time stays distinct from DateTime.MinValue.
    /// </summary>
    public DateTime?  NaechsterVersandUtc { get; init; }
    public DateTime?  LetzterVersandUtc   { get; init; }
    /// <summary>Letzter Status der Zustellungen (Gesendet/Fehler/Warnung/Verarbeitung), "" ohne Zustellung.</summary>
    public string     LetzterStatus       { get; init; } = "";
    /// <summary>
    /// Defaults to "de" whenever an initializer leaves it out.
    /// </summary>
    public string     Sprache             { get; init; } = "de";
    public bool       Excel               { get; init; }
    public bool       Pdf                 { get; init; }
    /// <summary>
    /// Anzahl der Empfänger-Quellen (Blöcke + Tabellenspalten + Formelzeilen), nicht der
    /// effektiven Adressen – deren Anzahl erst beim Auflösen (Verteiler/Spalten mit
    /// ;\t|\n\r-Trennung) feststeht.
    /// </summary>
    public int        EmpfaengerQuellen   { get; init; }
    public bool       AbsenderGesetzt     { get; init; }
    public DateTime?  GeaendertAm         { get; init; }
}
