using System;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Das Blatt, das eine SKR-EUER-Antwort zuletzt für einen Zeitraum gezeigt hat.
/// </summary>
public sealed class EuerGezeigtesBlatt
{
    /// <summary>
    /// Period bounds are kept exactly as given; Fuer compares them with full time of day, not by
    /// date.
    /// </summary>
    public EuerGezeigtesBlatt(EuerReport bericht, DateTime von, DateTime bis)
    {
        Bericht = bericht ?? throw new ArgumentNullException(nameof(bericht));
        Von = von;
        Bis = bis;
    }

    public EuerReport Bericht { get; }
    public DateTime Von { get; }
    public DateTime Bis { get; }

    /// <summary>
    /// Das gezeigte Blatt dieses Zeitraums – oder <c>null</c>, wenn zuletzt ein anderer
    /// Zeitraum angefragt wurde und damit kein gezeigtes Blatt zu diesem Zeitraum vorliegt.
    /// Wer hier <c>null</c> bekommt, antwortet neu gerechnet.
    /// </summary>
    public EuerReport? Fuer(DateTime von, DateTime bis)
        => Von == von && Bis == bis ? Bericht : null;
}
