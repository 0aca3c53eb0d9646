using BribeRio.SharedModels.Email.Massenversand;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Zugriff auf die Massenversand-Tabellen (Aussendung / Empfänger /
    /// Abmeldung). Eigenes Interface, nach Massmail-Muster.
    /// </summary>
    public interface IEmailMassenversandRepository
    {
        /// <summary>
        /// Ob die Tabellen schon angelegt sind. Fehlen sie, antwortet die Schicht mit
        /// 'false' statt mit einem Fehler — das Werkzeug muss auf einer frischen
        /// Datenbank aufgehen.
        /// </summary>
        Task<bool> IstVerfuegbarAsync(CancellationToken ct = default);

        // ---------------------------------------------------------- Aussendung (Muster)

        /// <summary>Alle Aussendungen, neueste zuerst. Ohne die Empfängerzeilen — die liest <see cref="LiesEmpfaengerAsync"/>.</summary>
        Task<IReadOnlyList<EmailAussendung>> LiesAussendungenAsync(CancellationToken ct = default);

        /// <summary>Eine Aussendung. Nicht da → 'null' (kein Fehler).</summary>
        Task<EmailAussendung?> LiesAussendungAsync(long id, CancellationToken ct = default);

        /// <summary>
        /// Legt einen neuen Entwurf an. Erzeugungszeitpunkt und Zähler setzt der
        /// Server — was das Fenster mitgibt, zählt nicht.
        /// </summary>
        Task<EmailAussendung> LegeAnAsync(EmailAussendung neu, CancellationToken ct = default);

        /// <summary>
        /// Schreibt den geänderten Kopf unter Versionsprüfung. Nur im Entwurf.
        /// Bei veränderter Zeile: <see cref="MassenversandSpeicherErgebnis.Veraltet"/>.
        /// </summary>
        Task<MassenversandSpeicherErgebnis> SpeichereAsync(EmailAussendung stand, CancellationToken ct = default);

        /// <summary>Löscht einen Entwurf. Die Empfängerzeilen gehen durch die Fremdbindung ('ON DELETE CASCADE') mit.</summary>
        Task<bool> LoescheEntwurfAsync(long id, CancellationToken ct = default);

        // ---------------------------------------------- Lauf (Steer-/FollowUp-Muster)

        /// <summary>
        /// Beansprucht den Lauf für <paramref name="wer"/>; ein Lauf, dessen Frist
        /// abgelaufen ist, darf übernommen werden.
        /// </summary>
        Task<string?> BeanspruchenAsync(long id, string wer, DateTime jetztUtc, TimeSpan frist, CancellationToken ct = default);

        /// <summary>
        /// Mitteilung: dieser Werkzeug-Lauf lebt noch. Setzt 'AmLaufenSeit' auf den
        /// Zeitpunkt des anrufenden Laufes — ohne das wäre der Lauf nach Ablauf der Frist
        /// zurückgefordert, obwohl er weiterschreibt. Zählerstände laufen mit.
        /// </summary>
        Task<bool> LebenszeichenAsync(long id, string wer, DateTime jetztUtc, AussendungZaehler zaehler, CancellationToken ct = default);

        /// <summary>
        /// Beendet den Lauf: setzt Status, Zähler, Endzeitpunkt und leert 'AmLaufenSeit'.
        /// </summary>
        Task<bool> FreigebenAsync(long id, string wer, string status,
            AussendungZaehler zaehler, DateTime? beendetAmUtc, CancellationToken ct = default);

        /// <summary>
        /// Schreibt Status und Zählerstände, ohne den Lauf zu berühren.
        /// </summary>
        Task<bool> SchreibeZaehlerAsync(long id, string status, AussendungZaehler zaehler, CancellationToken ct = default);

        // ------------------------------------------- Empfänger (Ziffernabgleich-Muster)

        /// <summary>Die Empfänger einer Aussendung. Leer, wenn keine da sind.</summary>
        Task<IReadOnlyList<EmailAussendungEmpfaenger>> LiesEmpfaengerAsync(long aussendungId, CancellationToken ct = default);

        /// <summary>
        /// Fügt einen Schwung Empfängerzeilen an — nur im Entwurf. Der Aufrufer
        /// will das tunlichst stapelweise tun: pro Schwung ein Abruf statt pro
        /// Adresse einer.
        /// </summary>
        Task FuegeEmpfaengerHinzuAsync(long aussendungId, IReadOnlyList<EmailAussendungEmpfaenger> zeilen, CancellationToken ct = default);

        /// <summary>
        /// Ändert eine Empfängerzeile — nur, wenn sie noch den
        /// <paramref name="erwarteterStatus"/> trägt. 'false' bei veränderter Zeile.
        /// </summary>
        Task<bool> AendereEmpfaengerAsync(EmailAussendungEmpfaenger zeile, string erwarteterStatus, CancellationToken ct = default);

        // ------------------------------------------------------- Sperrliste (Muster)

        /// <summary>Alle Einträge, neueste zuerst.</summary>
        Task<IReadOnlyList<EmailAbmeldung>> LiesAbmeldungenAsync(CancellationToken ct = default);

        /// <summary>
        /// Trägt eine Abmeldung ein; steht sie schon da, gibt die Schicht den
        /// vorhandenen Eintrag zurück statt eines Fehlers.
        /// </summary>
        Task<EmailAbmeldung> TrageAbmeldungEinAsync(EmailAbmeldung abmeldung, CancellationToken ct = default);

        /// <summary>Entfernt einen Eintrag (Korrekturmöglichkeit). 'false', wenn er nicht da ist — kein Fehler.</summary>
        Task<bool> EntferneAbmeldungAsync(long id, CancellationToken ct = default);

        // ----------------------------------------- Antworten nach Fundstück (Muster)

        /// <summary>
        /// Antwortzahlen nach Message-Id — eine Zeile je in <paramref name="messageIds"/>
        /// genannte Nachricht, die eine Antwort hat; Nachrichten ohne Antwort fehlen
        /// im Ergebnis.
        /// </summary>
        Task<IReadOnlyDictionary<string, int>> ZaehleAntwortenAsync(IReadOnlyCollection<string> messageIds, CancellationToken ct = default);

        // ------------------------------------ Abmeldung-im-Text-Suche (Abgleich-Ermittlung)

        /// <summary>
        /// Empfangene Mails, die auf eine der <paramref name="messageIds"/> antworten
        /// oder deren Betreff ein Wort aus <paramref name="betreffWoerter"/> enthält,
        /// empfangen ab <paramref name="ab"/>.
        /// </summary>
        Task<IReadOnlyList<EmpfangeneMailKurz>> LiesAbmeldeKandidatenAsync(IReadOnlyCollection<string> messageIds, IReadOnlyCollection<string> betreffWoerter, DateTime ab, CancellationToken ct = default);
    }
}
