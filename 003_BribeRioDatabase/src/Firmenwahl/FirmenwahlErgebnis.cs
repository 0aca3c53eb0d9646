using BribeRio.SharedModels;

namespace BribeRio.Database.Firmenwahl
{
    /// <summary>
    /// Das Ergebnis einer Firmenwahl.
    /// </summary>
    /// <param name="Ausgang">Wie die Wahl ausgegangen ist.</param>
    /// <param name="Mitglied">Was geöffnet werden soll — nur bei <see cref="FirmenwahlAusgang.Gewaehlt"/>.</param>
    /// <param name="AktiveFirmen">Wie viele Firmen es gibt.</param>
    /// <param name="Gefragt">Ob gefragt wurde.</param>
    public sealed record FirmenwahlErgebnis(
        FirmenwahlAusgang Ausgang,
        BenutzerFirma Mitglied = null,
        int AktiveFirmen = 0,
        bool Gefragt = false,
        int? Gemerkt = null);
}
