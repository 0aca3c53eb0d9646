using System;

namespace BribeRio.SharedModels.Suche;

/// <summary>
/// Der Beleg mit den zusätzlichen Angaben für die Belegsuche.
/// </summary>
public sealed class BelegSuchQuelle
{
    /// <summary>
    /// A null document is rejected, so Beleg is never null. All the other properties are optional
    /// and may stay null.
    /// </summary>
    public BelegSuchQuelle(Dokument beleg) => Beleg = beleg ?? throw new ArgumentNullException(nameof(beleg));

    /// <summary>Der Beleg.</summary>
    public Dokument Beleg { get; }

    /// <summary>Der Kunde.</summary>
    public Kunde Kunde { get; init; }

    /// <summary>Der einleitende und der abschließende Kopftext.</summary>
    public string Einleitungstext { get; init; }

    /// <summary>
    /// Holds the closing header text, the counterpart of Einleitungstext.
    /// </summary>
    public string Schlusstext { get; init; }

    /// <summary>Die gedruckte Nummer.</summary>
    public string NummerGedruckt { get; init; }

    /// <summary>Die Belegart in der Anzeigesprache.</summary>
    public string BelegartAnzeige { get; init; }

    /// <summary>Der Status in der Anzeigesprache.</summary>
    public string StatusAnzeige { get; init; }
}
