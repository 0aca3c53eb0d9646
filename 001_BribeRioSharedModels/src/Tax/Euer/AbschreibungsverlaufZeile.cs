namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>Ein Ereignis im Verlauf: Wirtschaftsjahr + Monatsanzahl + Betrag.</summary>
public sealed record AbschreibungsverlaufZeile(
    int Wirtschaftsjahr,
    int Monate,
    decimal Abschreibung,
    decimal Kumuliert,
    decimal Buchwert);

/// <summary>
/// Der abgeleitete AfA-Verlauf (Read-Model, hier ephemer berechnet). Liegt der
/// Abgang in einem späteren Wirtschaftsjahr, endet der Verlauf beim Abgangs-WJ.
/// </summary>
public sealed class Abschreibungsverlauf
{
    /// <summary>
    /// Rows must be in ascending fiscal-year order, because BuchwertAmEnde stops at the first later
    /// row.
    /// </summary>
    public IReadOnlyList<AbschreibungsverlaufZeile> Zeilen { get; init; } = [];

    public AnlagegutUmwandlungsGrund Grund { get; init; }

    public bool Rechenbar => Grund == AnlagegutUmwandlungsGrund.Umwandelbar;

    public decimal Bemessungsgrundlage { get; init; }

    /// <summary>
    /// Abgang (EuerVermoegenseinheitAbgang): Art, Datum, Erlös. Die Verkaufszeile
    /// IM Abgangsjahr gehört NICHT zum Anlagenabgang – sie ist die Vorkosten-Pauschale
    /// des Einnahmenüberschussvorgangs, die der Anlagenabgang ersetzt.
    /// </summary>
    public Anlagenabgang? Abgang { get; init; }

    public int ErstesJahr { get; init; }
    /// <summary>Erstes kohärentes W-Konto, für einen kleinen backward-only Expand-Marker.</summary>
    public int ZugangJahr { get; init; }

    /// <summary>
    /// Only the first row of a year counts. A year without a row yields 0.
    /// </summary>
    public decimal AbschreibungIm(int wirtschaftsjahr)
    {
        foreach (var zeile in Zeilen)
        {
            if (zeile.Wirtschaftsjahr == wirtschaftsjahr)
            {
                return zeile.Abschreibung;
            }
        }
        return 0m;
    }

    /// <summary>
    /// Der Buchwert am Jahresende INKLUSIVE des zuletzt importierten Jahres (§11
    /// EStG). Ein Anlagenabgang nullt ihn ab <c>AV-Abgang-Jahr</c> – der Restbuchwert eines
    /// VERKAUFTEN Guts ist nie Notiz (§11d), nur die Jahre vor dem Abgang tragen ihn.
    /// </summary>
    public decimal? BuchwertAmEnde(int wirtschaftsjahr)
    {
        // Checks run in order: computability, then acquisition year, then disposal. A year before
        // acquisition gives null, even when a disposal is known.
        if (!Rechenbar) return null;
        if (wirtschaftsjahr < ZugangJahr) return null;

        // Ereignisbasiert (Tokens-Ehrlichkeit): Der BW am (Jahres-)Ende ist der BW NACH
        // dem zuletzt zugeordneten Ereignis bis zu diesem WJ – NICHT der Buchwert eines
        // WJ das gar nichts bekam (nulls ihn: das Notloch-Jahr nach Abgang mit Restwert
        // hielt die SOLL-Spalte fälschlich auf dem alten Restbetrag). Vor dem Zugangsjahr
        // ist das Gut nicht vorhanden; ab dem Abgangsjahr (inklusive) ist der BW null.
        if (Abgang is not null && wirtschaftsjahr >= Abgang.Wirtschaftsjahr) return 0m;
        // With no row up to the requested year, the book value is the Bemessungsgrundlage.
        decimal wert = Bemessungsgrundlage;
        foreach (var zeile in Zeilen)
        {
            if (zeile.Wirtschaftsjahr > wirtschaftsjahr) break;
            wert = zeile.Buchwert;
        }
        return wert;
    }
}
