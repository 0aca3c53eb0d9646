using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>
    /// Eine einzelne Einzelinventur, wie sie zur Cloud wandert. Sie trägt die Sitzung, den Lagerort und die
    /// Positionen sowie Kampagne (Id, Bezeichnung, Stichtag), Regal und Zuständigen als Snapshot mit.
    /// </summary>
    public sealed record InventurCloudBogen(
        LagerplatzInventur Sitzung,
        LagerOrt Lagerort,
        IReadOnlyList<InventurPosition> Positionen,
        int KampagneId,
        string? KampagneBezeichnung,
        DateTime? KampagneStichtag,
        string? RegalText,
        string? RegalSortierung,
        int? ZustaendigPersonId,
        string? ZustaendigName);

    /// <summary>
    /// Ergebnis eines Sendelaufs zur Cloud: ob die Cloud verfügbar war, wie viele Bögen gesendet wurden,
    /// wie viele davon eine offene Zählung hatten, wie viele übersprungen wurden, und die aufgetretenen Fehler.
    /// </summary>
    public sealed record InventurCloudSendeErgebnis(
        bool Verfuegbar,
        int Gesendet,
        int MitOffenerZaehlung,
        int Uebersprungen,
        IReadOnlyList<string> Fehler)
    {
        /// <summary>Die Cloud ist nicht verfügbar; es wurde nichts gesendet.</summary>
        public static readonly InventurCloudSendeErgebnis NichtVerfuegbar = new(false, 0, 0, 0, Array.Empty<string>());

        /// <summary>
        /// The cloud was reachable but nothing was sent: all counts are zero and there are no
        /// errors. Unlike NichtVerfuegbar, this builds a new instance on every read.
        /// </summary>
        public static InventurCloudSendeErgebnis Leer => new(true, 0, 0, 0, Array.Empty<string>());

        /// <summary>
        /// Only the error list decides this, not Verfuegbar, so NichtVerfuegbar also reports true.
        /// </summary>
        public bool Erfolgreich => Fehler.Count == 0;
    }
}
