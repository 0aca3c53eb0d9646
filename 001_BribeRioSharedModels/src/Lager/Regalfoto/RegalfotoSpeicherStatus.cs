namespace BribeRio.SharedModels.Lager.Regalfoto;

/// <summary>
/// Wie die Speicherung eines Regalfotos ausging, ohne dass die Sicht ein
/// Ausnahmebild parsen muss.
/// </summary>
public enum RegalfotoSpeicherStatus
{
    /// <summary>Erstmals angelegt.</summary>
    Gespeichert,

    /// <summary>Derselbe Inhalt war schon da, identisch wiederbenutzt.</summary>
    BereitsGespeichert,

    /// <summary>
    /// Gespeichert is the default, so only an explicitly set value reports a non-success outcome.
    /// </summary>
    Konflikt,

    Dublette,

    /// <summary>
    /// Die Bilddaten waren nicht annehmbar.
    /// </summary>
    Ungueltig,

    Fehler,
}
