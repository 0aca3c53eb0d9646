namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Je Wirtschaftsgut des betrachteten Wirtschaftsjahres, das der Spiegel nicht
/// rechnen konnte. Das Programm erfindet keine Abschreibung und lässt das Gut
/// nicht still aus dem Anlagenverzeichnis fallen.
/// </summary>
public sealed class AnlagenspiegelAusfall
{
    public string Bezeichnung { get; init; } = string.Empty;

    public DateTime Anschaffungsdatum { get; init; }

    /// <summary>
    /// Filled from the register's Bemessungsgrundlage rather than its acquisition cost, so it can
    /// differ from the cost shown for rows that could be computed.
    /// </summary>
    public decimal Anschaffungskosten { get; init; }

    public AnlagegutUmwandlungsGrund Grund { get; init; }

    /// <summary>
    /// Wahr, wenn der Grund ein Sammelposten ohne Jahrgang ist — dann ist das Gut
    /// im Gesamtsatz enthalten, sein Eintrag fehlt aber. Unterscheidet das von den
    /// anderen Anlagengütern dieses Jahres.
    /// </summary>
    public bool SammelpostenOhneJahrgang { get; init; }

    public int RegisterId { get; init; }
}
