using System.ComponentModel;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    #region Enums

    /// <summary>
    /// Zustaendigkeitsmodell eines Regals innerhalb einer Kampagne.
    /// <para>Ein Regal steht immer unter <b>genau einem</b> dieser Bausteine.</para>
    /// </summary>
    public enum InventurRegalZustaendigArt
    {
        /// <summary>Regal ist bewusst nicht zugeordnet und wird nicht gezaehlt.</summary>
        Niemand = 0,

        /// <summary>Das gesamte Regal wird von genau einer Person gezaehlt.</summary>
        EinePerson = 1,

        /// <summary>Das Regal ist in Bereiche aufgeteilt; jeder Bereich kennt seine Person.</summary>
        Gemischt = 2
    }

    /// <summary>
    /// Herkunft einer Kampagnen-Sitzung.
    /// </summary>
    public enum InventurKampagneSitzungArt
    {
        /// <summary>Sitzung durch die Freigabe angelegt.</summary>
        [Description("Durch Freigabe angelegt")]
        Freigabe = 0,

        /// <summary>Eine frei geoeffnete Einzelinventur wurde in diese Kampagne uebernommen.</summary>
        [Description("Einzelinventur übernommen")]
        Uebernommen = 1
    }

    /// <summary>
    /// Status einer <b>Kampagne</b>: in Vorbereitung, laufend, abgeschlossen, storniert.
    /// </summary>
    public enum InventurKampagneStatus
    {
        /// <summary>Noch in Vorbereitung.</summary>
        [Description("Vorbereitung")]
        Vorbereitung = 0,

        /// <summary>Freigegeben; Zaehlung der zugeordneten Regale laeuft.</summary>
        [Description("Laufend")]
        Laufend = 1,

        /// <summary>
        /// The explicit numbers fix each status to its value, so a member inserted in between does
        /// not shift the others; the Description texts are only display labels.
        /// </summary>
        [Description("Abgeschlossen")]
        Abgeschlossen = 2,
        [Description("Storniert")]
        Storniert = 3
    }

    /// <summary>
    /// Aktion eines Kampagnen-Protokolleintrags.
    /// <para>Benennt, was an einer Kampagne geschehen ist.</para>
    /// </summary>
    public enum InventurKampagneProtokollAktion
    {
        /// <summary>
        /// Reopening and releasing again for counting are separate actions with their own values,
        /// so the log can tell them apart from the first release (1).
        /// </summary>
        [Description("Angelegt")]
        Angelegt = 0,
        [Description("Freigegeben")]
        Freigegeben = 1,
        [Description("Abgeschlossen")]
        Abgeschlossen = 2,
        [Description("Wieder geöffnet")]
        WiederGeoeffnet = 3,
        [Description("Storniert")]
        Storniert = 4,
        [Description("Verantwortlich geändert")]
        VerantwortlichGeaendert = 5,
        [Description("Erneut zum Zählen freigegeben")]
        ErneutFreigegeben = 6
    }

    /// <summary>
    /// Arbeitsschritt an einer Kampagne.
    /// </summary>
    public enum InventurKampagneSchritt
    {
        /// <summary>
        /// Numbered independently of the status and log enums, so never convert between them by
        /// number: Stornieren is 3 here, and Storniert is 3 in the status but 4 in the log.
        /// </summary>
        UmfangAendern = 0,
        Freigeben = 1,
        Abschliessen = 2,
        Stornieren = 3,
        ZustaendigkeitenAendern = 4,
        WiederOeffnen = 5
    }

    /// <summary>
    /// Filter der Inventur-Uebersicht.
    /// </summary>
    public enum InventurUebersichtFilter
    {
        /// <summary>
        /// Does not match InventurKampagneStatus by number: Zaehlung and Pruefung have no status of
        /// their own, and Abgeschlossen is 4 here but 2 there.
        /// </summary>
        Alle = 0,
        Vorbereitung = 1,
        Zaehlung = 2,
        Pruefung = 3,
        Abgeschlossen = 4,
        Storniert = 5
    }

    #endregion Enums
}
