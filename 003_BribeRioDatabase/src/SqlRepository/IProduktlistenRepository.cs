using BribeRio.SharedModels.Cms.Produktlisten;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Zugriff auf die Produktlisten-Tabellen. Eigenes Interface, nach dem Massmail-
    /// und Schnittstellen-Muster; ein eigenes Interface zieht den eigenen Fake nach sich.
    /// </summary>
    public interface IProduktlistenRepository
    {
        /// <summary>
        /// Gibt es die Tabellen? Eine frische CMS-Datenbank muss beim Werkzeug-
        /// Abruf aufgehen, nicht crashen — 'false' statt Fehler.
        /// </summary>
        Task<bool> IstVerfuegbarAsync(CancellationToken ct = default);

        // ---------------- Liste ------

        Task<IReadOnlyList<ProduktlisteZeile>> LiesListenAsync(CancellationToken ct = default);

        /// <summary>
        /// The nullable result covers a list that is not there, such as one deleted in another tab
        /// after LiesListenAsync was read. Callers must handle null.
        /// </summary>
        Task<ProduktlisteZeile?> LiesListeAsync(Guid id, CancellationToken ct = default);

        /// <summary>
        /// Legt eine Liste an.
        /// </summary>
        Task<ProduktlisteZeile> LegeAnAsync(ProduktlisteZeile neu, CancellationToken ct = default);

        /// <summary>
        /// Schreibt die Liste unter Versionsprüfung gegen <paramref name="gelesenerStand"/>.
        /// </summary>
        Task<ProduktlisteZeile> SpeichereAsync(ProduktlisteZeile stand, int gelesenerStand, CancellationToken ct = default);

        /// <summary>
        /// Passes the version the caller read, as SpeichereAsync does, so the delete is bound to
        /// that version. The bool tells whether it went through. On false, the list may have been
        /// changed or removed in the meantime.
        /// </summary>
        Task<bool> LoescheAsync(Guid id, int gelesenerStand, CancellationToken ct = default);

        // ------------------ Lauf (Steer-/Massmail-Muster) ------

        /// <summary>
        /// Beansprucht eine Liste, damit zwei Werkzeuge (zwei Tabs, zwei Rechner)
        /// nichts doppeln. 'naechsterLaufUtc' ist der Zeitplan; ein Lauf, dessen
        /// <paramref name="frist"/> abgelaufen ist, darf übernommen werden.
        /// Antwortet mit der Zeile nach dem Versuch.
        /// </summary>
        Task<ProduktlisteZeile> BeanspruchenAsync(Guid id, int gelesenerStand, string wer,
            DateTime jetztUtc, DateTime? naechsterLaufUtc, TimeSpan frist, CancellationToken ct = default);

        /// <summary>
        /// Gibt einen Lauf frei und setzt Zeitpunkt und Status des letzten Laufs.
        /// Der Aufrufer nennt 'wer'.
        /// </summary>
        Task<bool> FreigebenAsync(Guid id, string wer, DateTime letzterLaufUtc, string letzterStatus, CancellationToken ct = default);

        // ------------------------------- Laufarchiv (anfügen) ------------

        /// <summary>
        /// Die Läufe, neueste zuerst, höchstens <paramref name="anzahl"/>. 'listeId' null
        /// = alle Läufe, sonst die einer Liste. Jeder Start fügt eine Zeile an.
        /// </summary>
        Task<IReadOnlyList<ProduktlisteLaufZeile>> LiesLaeufeAsync(Guid? listeId, int anzahl, CancellationToken ct = default);

        /// <summary>
        /// Hängt einen Lauf an.
        /// </summary>
        Task<ProduktlisteLaufZeile> LegeLaufAnAsync(ProduktlisteLaufZeile lauf, CancellationToken ct = default);

        /// <summary>
        /// Schreibt einen vorhandenen Lauf fort. 'false', wenn er nicht geschrieben wurde.
        /// </summary>
        Task<bool> SchreibeLaufAsync(ProduktlisteLaufZeile lauf, CancellationToken ct = default);
    }
}
