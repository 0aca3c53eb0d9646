using System.Collections.ObjectModel;
using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Services;

/// <summary>
/// Der Einrichtungs-Ablauf als reine Logik: SQL Server suchen (oder installieren),
/// Datenbank anlegen, Verbindung speichern und prüfen, Laufzeitumgebung bereitstellen,
/// Programm herunterladen und Verknüpfungen anlegen. Die Ebene umhüllt nur die
/// Dienste (<see cref="EinrichtungsAktionen"/>) und kennt keine Oberfläche; angezeigt
/// werden die <see cref="Schritte"/>.
/// </summary>
public sealed class EinrichtungsAblauf
{
    /// <summary>Schritt-Schlüssel.</summary>
    public const string SchrittSuchen = "suchen";
    /// <summary>
    /// The keys identify steps by equality in SchrittOderNull, which returns the first match. Each
    /// key must therefore occur at most once in Schritte, or later steps with the same key are
    /// never found.
    /// </summary>
    public const string SchrittSqlInstall = "sqlinstall";
    public const string SchrittDbAnlegen = "dbanlegen";
    public const string SchrittSpeichern = "speichern";
    public const string SchrittLaufzeit = "laufzeit";
    public const string SchrittApp = "app";
    public const string SchrittVerknuepfung = "verknuepfung";
    public const string SchrittClaude = "claude";

    private readonly EinrichtungsAktionen _aktionen;
    /// <summary>
    /// This is an int rather than a bool so Interlocked.Exchange can switch it between 0 and 1.
    /// AusfuehrenAsync resets it to 0 at the start of each run.
    /// </summary>
    private int _vorabGestartet;
    /// <summary>
    /// The context is captured at the start of each run. Progress, transfer and pre-download
    /// reports are posted to it when they come from another context. If it is null, they are
    /// applied directly on the calling thread.
    /// </summary>
    private SynchronizationContext? _anzeige;
    private CancellationTokenSource? _vorabCts;
    /// <summary>
    /// This is volatile because the background pre-download and posted callbacks read it while the
    /// run sets it.
    /// </summary>
    private volatile bool _vorabBeendet;

    /// <param name="mitClaude">
    /// Der optionale Claude-Schritt ("BribeRio für Claude einrichten"). Standardmäßig
    /// aus. Ein Fehler dabei bricht den Rest <b>nicht</b> ab — die
    /// Datenbank-Einrichtung steht unabhängig davon.
    /// </param>
    public EinrichtungsAblauf(EinrichtungsAktionen aktionen, EinrichtungsUmfang umfang = EinrichtungsUmfang.Komplett, bool mitClaude = false)
    {
        _aktionen = aktionen ?? throw new ArgumentNullException(nameof(aktionen));
        Umfang = umfang;
        MitClaude = mitClaude;

        // NurProgramm: ohne die Schritte für SQL Server und Datenbank.
        Schritte = umfang == EinrichtungsUmfang.NurProgramm
            ? new ObservableCollection<EinrichtungsSchritt>
            {
                new(SchrittLaufzeit, "Laufzeitumgebung bereitstellen"),
                new(SchrittApp, "BribeRio herunterladen"),
                new(SchrittVerknuepfung, "Verknüpfungen anlegen"),
            }
            : new ObservableCollection<EinrichtungsSchritt>
            {
                new(SchrittSuchen, "SQL Server suchen"),
                new(SchrittSqlInstall, "SQL Server installieren"),
                new(SchrittDbAnlegen, "Datenbank anlegen"),
                new(SchrittSpeichern, "Verbindung speichern und prüfen"),
                new(SchrittLaufzeit, "Laufzeitumgebung bereitstellen"),
                new(SchrittApp, "BribeRio herunterladen"),
                new(SchrittVerknuepfung, "Verknüpfungen anlegen"),
            };
        // Claude-Schritt nur, wenn gewünscht — sonst erscheint er nicht in der Liste.
        if (mitClaude)
            Schritte.Add(new EinrichtungsSchritt(SchrittClaude, "BribeRio für Claude einrichten"));

        // Texte der Schritte live auf die gewählte Sprache ziehen.
        SprachWechsel.Anmelden(this, a =>
        {
            foreach (var s in a.Schritte)
                s.SpracheNachziehen();
        });
    }

    /// <summary>
    /// Der Vorab-Download: lädt Dateien, die der Ablauf voraussichtlich braucht, schon im
    /// Hintergrund. Er wird abgebrochen, sobald der Lauf endet; Teildateien bleiben zum
    /// Fortsetzen liegen. <c>null</c> lässt den Vorab einfach weg.
    /// </summary>
    public Func<CancellationToken, Task>? VorabLaden { get; set; }

    /// <summary>Die noch laufende Vorab-Aufgabe (<c>null</c>, solange keine gestartet ist).</summary>
    public Task? VorabAufgabe { get; private set; }

    /// <summary>
    /// Startet den Vorab genau einmal je Lauf. Ohne Vorab lädt der jeweilige Schritt die
    /// Dateien später selbst.
    /// </summary>
    private void VorabStarten()
    {
        var vorab = VorabLaden;
        var cts = _vorabCts;
        // The CTS is null before the first run. After VorabAbbrechen, _vorabBeendet prevents a
        // late NetzFrei or step from starting a new pre-download.
        if (vorab is null || cts is null || _vorabBeendet)
            return;
        // Wird von mehreren Stellen aufgerufen — nur einmal starten.
        if (Interlocked.Exchange(ref _vorabGestartet, 1) == 1)
            return;

        var ct = cts.Token;
        VorabAufgabe = Task.Run(async () =>
        {
            using (SchrittKontext.Setzen(null)) // keine eigene Schritt-Anzeige
            {
                try
                {
                    // The token is linked to the run's token. Both user cancellation and
                    // VorabAbbrechen end the download through OperationCanceledException.
                    await vorab(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) // Lauf ist zu Ende: Teildateien bleiben
                {
                    InstallerLogService.Info("Vorab-Download beendet (Lauf zu Ende); Teildateien bleiben zum Fortsetzen.");
                }
                catch (Exception ex) // scheitert der Vorab, lädt der Schritt selbst
                {
                    InstallerLogService.Warn("Vorab-Download gescheitert (der Schritt lädt selbst): " + ex.Message);
                }
            }
        });
    }

    /// <summary>
    /// Beendet den Vorab: markiert ihn als erledigt, bricht eine laufende Aufgabe ab und
    /// entfernt die Vorab-Anzeige an noch ausstehenden Schritten.
    /// </summary>
    public void VorabAbbrechen()
    {
        // This is set before Cancel so that VorabMelden drops interim reports that arrive
        // afterwards and VorabStarten refuses to start again.
        _vorabBeendet = true;
        try
        {
            // The CTS may already be disposed, for example when AusfuehrenAsync of a new run
            // replaced it.
            _vorabCts?.Cancel();
        }
        catch (ObjectDisposedException) { }
        var sync = _anzeige;
        // If we are already on the run's context (or no context exists), the update is done
        // directly. Otherwise it is posted, so the UI-bound steps are only changed on that
        // context.
        if (sync is null || SynchronizationContext.Current == sync)
        {
            Verstecken();
            return;
        }
        sync.Post(_ => Verstecken(), null);
    }

    /// <summary>
    /// Zeigt den Stand des Vorab-Downloads an einem noch ausstehenden Schritt an
    /// (Prozent, Megabyte oder fertig). Nach dem Ende des Vorabs wird nur noch
    /// "fertig" angezeigt.
    /// </summary>
    public void VorabMelden(string schrittSchluessel, TransferStand stand, bool fertig = false)
    {
        var sync = _anzeige;
        if (sync is null || SynchronizationContext.Current == sync)
        {
            Anzeigen();
            return;
        }
        sync.Post(_ => Anzeigen(), null);

        void Anzeigen()
        {
            var schritt = SchrittOderNull(schrittSchluessel);
            // Only pending steps show pre-download progress, so a step that is already running or
            // done keeps its own detail. After the end, only the final "fertig" report gets
            // through.
            if (schritt is null || schritt.Status != EinrichtungsSchrittStatus.Ausstehend
                || (!fertig && _vorabBeendet)) // abgebrochen: keinen Zwischenstand mehr zeigen
                return;
            if (fertig)
                schritt.DetailAus("Dienste.Detail.Vorab.Fertig");
            else if (stand.Gesamt > 0)
                schritt.DetailAus("Dienste.Detail.Vorab.Prozent", (int)Math.Min(99, stand.Geladen * 100 / stand.Gesamt));
            else
                schritt.DetailAus("Dienste.Detail.Vorab.Mb", (int)(stand.Geladen / (1024 * 1024)));
        }
    }

    /// <summary>Der gewählte Umfang (bestimmt, welche Schritte die Liste zeigt).</summary>
    public EinrichtungsUmfang Umfang { get; }

    /// <summary>Der Ablauf enthält den Claude-Schritt.</summary>
    public bool MitClaude { get; }

    /// <summary>
    /// Der Abschluss-Hinweis des Claude-Schritts — gesetzt nach dem Claude-Schritt,
    /// sonst <c>null</c>.
    /// </summary>
    public string? ClaudeHinweis { get; private set; }

    /// <summary>Die einzelnen Schritte in Anzeige-Reihenfolge.</summary>
    public ObservableCollection<EinrichtungsSchritt> Schritte { get; }

    /// <summary>Der gefundene oder installierte Datenbank-Server.</summary>
    public string? ErgebnisDataSource { get; private set; }

    /// <summary>
    /// Ein Schritt (SQL-Installation oder Laufzeitumgebung) hat einen Neustart des
    /// Rechners verlangt.
    /// </summary>
    public bool NeustartNoetig { get; private set; }

    /// <summary>Die Meldung des letzten gescheiterten Schritts.</summary>
    public string? LetzteFehlermeldung { get; private set; }

    /// <summary>
    /// This returns null for steps that are not part of the chosen scope. Each section in
    /// LaufenAsync checks for this and then skips the step.
    /// </summary>
    private EinrichtungsSchritt? SchrittOderNull(string schluessel) => Schritte.FirstOrDefault(s => s.Schluessel == schluessel);

    private static bool Erledigt(EinrichtungsSchritt s) => s.Status is EinrichtungsSchrittStatus.Fertig or EinrichtungsSchrittStatus.Uebersprungen;

    /// <summary>
    /// Der gesamte Ablauf. Liefert <c>true</c>, wenn alle Schritte erledigt sind.
    /// Ein erneuter Aufruf setzt gescheiterte Schritte zurück und überspringt schon
    /// erledigte. Meldungen an die Schritte gehen auf den Synchronisationskontext, in
    /// dem der Aufruf gestartet wurde.
    /// </summary>
    public async Task<bool> AusfuehrenAsync(CancellationToken ct)
    {
        LetzteFehlermeldung = null;
        // Each run captures its own context, so a repeated call can come from a different context.
        _anzeige = SynchronizationContext.Current;
        _vorabCts?.Dispose();
        // The link means user cancellation also cancels the pre-download, while VorabAbbrechen can
        // cancel it alone.
        _vorabCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _vorabBeendet = false;
        // This allows the pre-download to be started once more in this run.
        Interlocked.Exchange(ref _vorabGestartet, 0);
        try
        {
            return await LaufenAsync(ct);
        }
        finally
        {
            // This runs on success, failure and cancellation, so the pre-download never outlives
            // the run.
            VorabAbbrechen();
        }
    }

    private async Task<bool> LaufenAsync(CancellationToken ct)
    {
        // Gescheiterte Schritte eines vorherigen Laufs zurücksetzen (erledigte werden
        // unten per Erledigt() übersprungen).
        foreach (var s in Schritte.Where(s => s.Status is EinrichtungsSchrittStatus.Fehler))
        {
            s.Status = EinrichtungsSchrittStatus.Ausstehend;
            s.Detail = "";
        }

        var suchen = SchrittOderNull(SchrittSuchen);
        if (suchen is not null && !Erledigt(suchen))
        {
            if (!await FuehreAusAsync(suchen, async () =>
            {
                var erg = await _aktionen.SqlSuchenAsync(ct);
                suchen.Detail = erg.Meldung;
                // Gefunden: Installieren (und ggf. Anlegen) sind überflüssig.
                if (erg.GefundeneDataSource is not null)
                {
                    ErgebnisDataSource = erg.GefundeneDataSource;
                    // Ueberspringe only touches pending steps, so an install step that already
                    // finished in an earlier run is not relabelled.
                    Ueberspringe(SchrittSqlInstall, "Dienste.Detail.VorhandenerServer");
                    if (erg.DatenbankVorhanden)
                        Ueberspringe(SchrittDbAnlegen, "Dienste.Detail.DatenbankDa");
                }
                // The search step succeeds even when no server was found. The missing server is
                // caught below, once the install step has also had its chance.
                return (true, (string?)null);
            }, ct))
                return false;
        }

        var sqlInstall = SchrittOderNull(SchrittSqlInstall);
        if (sqlInstall is not null && !Erledigt(sqlInstall))
        {
            if (!await FuehreAusAsync(sqlInstall, async () =>
            {
                // The cast holds because FortschrittFuer always returns SchrittFortschritt, which
                // implements IProgress.
                var fortschritt = (IProgress<(string, double)>)FortschrittFuer(sqlInstall);
                var erg = await _aktionen.SqlInstallierenAsync(fortschritt, ct);
                if (!erg.Ok)
                    return (false, erg.Meldung);
                ErgebnisDataSource = erg.DataSource;
                NeustartNoetig |= erg.NeustartNoetig;
                sqlInstall.DetailAus(erg.NeustartNoetig ? "Dienste.Detail.InstalliertNeustart" : "Dienste.Detail.Installiert");
                return (true, (string?)null);
            }, ct))
                return false;
        }

        // Datenbank anlegen und Verbindung speichern brauchen einen Server; ist keiner
        // ermittelt, wird hier abgebrochen.
        var dbSchritt = SchrittOderNull(SchrittDbAnlegen);
        var speicherSchritt = SchrittOderNull(SchrittSpeichern);
        // This applies only to the full scope, the only one with a search step. The failure is
        // charged to the search step, setting it to Fehler, so the next run searches again.
        // ErgebnisDataSource keeps its value from an earlier run when both steps are already done.
        if (suchen is not null && (dbSchritt is not null || speicherSchritt is not null) && string.IsNullOrEmpty(ErgebnisDataSource))
        {
            Fehler(suchen, "Kein Datenbank-Server ermittelt.");
            return false;
        }

        if (dbSchritt is not null && !Erledigt(dbSchritt))
        {
            // Der Vorab startet erst hier, nicht schon mit Beginn des Ablaufs.
            VorabStarten();
            if (!await FuehreAusAsync(dbSchritt, async () =>
            {
                // This cannot be null here: the database step only exists together with the search
                // step, and the check above returns when no server is set.
                var (datenbankAngelegt, datenbankVorhanden, meldung) = await _aktionen.DatenbankAnlegenAsync(ErgebnisDataSource!, ct);
                if (!datenbankAngelegt)
                    return (false, meldung);
                dbSchritt.DetailAus(datenbankVorhanden ? "Dienste.Detail.WarVorhanden" : "Dienste.Detail.Angelegt");
                return (true, (string?)null);
            }, ct))
                return false;
        }

        if (speicherSchritt is not null && !Erledigt(speicherSchritt))
        {
            VorabStarten();
            if (!await FuehreAusAsync(speicherSchritt, async () =>
            {
                var (gespeichert, meldung) = await _aktionen.VerbindungSpeichernUndPruefenAsync(ErgebnisDataSource!, ct);
                if (!gespeichert)
                    return (false, meldung);
                speicherSchritt.DetailAus("Dienste.Detail.Geprueft");
                return (true, (string?)null);
            }, ct))
                return false;
        }

        var laufzeit = SchrittOderNull(SchrittLaufzeit);
        if (laufzeit is not null && !Erledigt(laufzeit))
        {
            if (!await FuehreAusAsync(laufzeit, async () =>
            {
                var fortschritt = (IProgress<(string, double)>)FortschrittFuer(laufzeit);
                var (ok, benoetigtNeustart, meldung) = await _aktionen.LaufzeitSicherstellenAsync(fortschritt, ct);
                if (!ok)
                    return (false, meldung);
                NeustartNoetig |= benoetigtNeustart;
                laufzeit.DetailAus(benoetigtNeustart ? "Dienste.Detail.BereitNeustart" : "Dienste.Detail.Bereit");
                return (true, (string?)null);
            }, ct))
                return false;
        }

        var app = SchrittOderNull(SchrittApp);
        if (app is not null && !Erledigt(app))
        {
            if (!await FuehreAusAsync(app, async () =>
            {
                var fortschritt = (IProgress<(string, double)>)FortschrittFuer(app);
                var (ok, meldung) = await _aktionen.AppInstallierenAsync(fortschritt, ct);
                if (!ok)
                    return (false, meldung);
                app.DetailAus("Dienste.Detail.Installiert");
                return (true, (string?)null);
            }, ct))
                return false;
        }

        var verknuepfung = SchrittOderNull(SchrittVerknuepfung);
        if (verknuepfung is not null && !Erledigt(verknuepfung))
        {
            if (!await FuehreAusAsync(verknuepfung, async () =>
            {
                var (ok, meldung) = await _aktionen.VerknuepfungenAnlegenAsync(ct);
                // A failure here does not stop the run. The step is marked done and the reason is
                // shown in its detail.
                if (ok)
                    verknuepfung.DetailAus("Dienste.Detail.Angelegt");
                else
                    verknuepfung.DetailAus("Dienste.Detail.Uebersprungen", meldung!);
                return (true, (string?)null);
            }, ct))
                return false;
        }

        // Der optionale Claude-Schritt: ein Fehlschlag bricht den Rest NICHT ab — er
        // wird nur als übersprungen vermerkt, die Datenbank-Einrichtung ist davon
        // unberührt.
        var claude = SchrittOderNull(SchrittClaude);
        if (claude is not null && !Erledigt(claude))
        {
            // The closure sets erg so that the status can be decided after FuehreAusAsync has set
            // the step to Fertig.
            ClaudeSchrittErgebnis? erg = null;
            if (!await FuehreAusAsync(claude, async () =>
            {
                var fortschritt = FortschrittFuer(claude);
                try
                {
                    erg = _aktionen.ClaudeEinrichtenAsync is not null
                        ? await _aktionen.ClaudeEinrichtenAsync((IProgress<(string, double)>)fortschritt, ct)
                        : new ClaudeSchrittErgebnis { Uebersprungen = true, Meldung = InstallerSprache.Instanz.T("Dienste.Detail.NichtVerfuegbar") };
                }
                catch (OperationCanceledException) // der Nutzer hat abgebrochen: Abbruch weiterreichen
                {
                    // This is rethrown so FuehreAusAsync sets the step back to Ausstehend and
                    // cancellation reaches the caller.
                    throw;
                }
                catch (Exception ex) // ein Fehlschlag von Claude bricht den Rest NICHT ab (siehe oben)
                {
                    erg = new ClaudeSchrittErgebnis { Ok = false, Meldung = ex.Message, Hinweis = "BribeRio für Claude: " + ex.Message };
                }
                // This always returns success, so FuehreAusAsync never marks this step as Fehler.
                // The status is corrected below.
                return (true, (string?)null);
            }, ct))
                return false;

            ClaudeHinweis = erg?.Hinweis;
            if (erg is { Uebersprungen: true })
            {
                // Nicht möglich oder nicht nötig: der Schritt steht als "übersprungen".
                claude.Status = EinrichtungsSchrittStatus.Uebersprungen;
                claude.Detail = erg.Meldung;
            }
            else if (erg is { Ok: false })
            {
                // A failure counts as skipped, so Schritte.All(Erledigt) still returns true.
                claude.Status = EinrichtungsSchrittStatus.Uebersprungen;
                claude.DetailAus("Dienste.Detail.ClaudeNicht", erg.Meldung);
            }
            else
            {
                var meldung = erg?.Meldung;
                if (meldung is not null)
                    claude.Detail = meldung;
                else
                    claude.DetailAus("Dienste.Detail.Eingerichtet");
            }
        }

        // This is reached only when no step failed. It is false if a step is still pending or
        // running.
        return Schritte.All(Erledigt);
    }

    private async Task<bool> FuehreAusAsync(EinrichtungsSchritt schritt, Func<Task<(bool Ok, string? Meldung)>> aktion, CancellationToken ct)
    {
        // The check comes before the status change, so a cancellation that was already requested
        // leaves the step unchanged.
        ct.ThrowIfCancellationRequested();
        schritt.Status = EinrichtungsSchrittStatus.Laeuft;
        var melder = new SchrittMelder(this, schritt);
        try
        {
            // Der Melder landet im Kontext-Slot: Aufrufe von unterhalb finden ihn —
            // siehe SchrittKontext.
            (bool Ok, string? Meldung) ergebnis;
            // The melder is only in the context slot while the action runs. The using block ends
            // after the await.
            using (SchrittKontext.Setzen(melder))
                ergebnis = await aktion();
            if (!ergebnis.Ok)
            {
                Fehler(schritt, ergebnis.Meldung);
                return false;
            }
            schritt.Status = EinrichtungsSchrittStatus.Fertig;
            schritt.Fortschritt = 100;
            return true;
        }
        catch (OperationCanceledException) // der Nutzer hat abgebrochen: der Schritt bleibt ausstehend, die Ausnahme reicht weiter
        {
            schritt.Status = EinrichtungsSchrittStatus.Ausstehend;
            schritt.DetailAus("Dienste.Detail.Abgebrochen");
            throw;
        }
        catch (Exception ex)
        {
            Fehler(schritt, ex.Message);
            return false;
        }
        finally
        {
            // The melder is ended first. Transfer callbacks posted earlier then see _aktiv ==
            // false and no longer set a stale transfer state after the reset below.
            melder.Beenden();
            // Die Transfer-Anzeige gehört nur zum laufenden Schritt.
            schritt.Transfer = null;
            schritt.Kopierphase = false;
        }
    }

    /// <summary>
    /// Ein Fortschritts-Reporter, der seine Meldungen auf den Synchronisationskontext
    /// bringt, auf dem der Ablauf begonnen hat. Meldungen kommen nur an, solange der
    /// Schritt noch läuft.
    /// </summary>
    internal ISchrittFortschritt FortschrittFuer(EinrichtungsSchritt schritt) => new SchrittFortschritt(this, schritt);

    private void Fehler(EinrichtungsSchritt schritt, string meldung)
    {
        schritt.Status = EinrichtungsSchrittStatus.Fehler;
        schritt.Detail = meldung;
        LetzteFehlermeldung = meldung;
        InstallerLogService.Error($"Einrichtung: Schritt {schritt.Schluessel} fehlgeschlagen: {meldung}");
    }

    /// <summary>Überspringt einen Schritt, der noch aussteht.</summary>
    private void Ueberspringe(string schluessel, string grundSchluessel)
    {
        var s = SchrittOderNull(schluessel);
        if (s is not null && s.Status == EinrichtungsSchrittStatus.Ausstehend)
        {
            s.Status = EinrichtungsSchrittStatus.Uebersprungen;
            s.DetailAus(grundSchluessel);
        }
    }

    /// <summary>Entfernt die Vorab-Anzeige an noch ausstehenden Schritten.</summary>
    private void Verstecken()
    {
        // Only interim states are removed. The "fertig" detail of a completed pre-download stays
        // visible.
        foreach (var s in Schritte.Where(s => s.Status == EinrichtungsSchrittStatus.Ausstehend
            && s.DetailSchluessel is "Dienste.Detail.Vorab.Prozent" or "Dienste.Detail.Vorab.Mb"))
            s.Detail = "";
    }

    private sealed class SchrittFortschritt : ISchrittFortschritt, IProgress<(string Schluessel, double Fortschritt)>
    {
        private readonly EinrichtungsAblauf _ablauf;
        private readonly EinrichtungsSchritt _schritt;
        public SchrittFortschritt(EinrichtungsAblauf ablauf, EinrichtungsSchritt schritt) { _ablauf = ablauf; _schritt = schritt; }
        public void Report((string Schluessel, double Fortschritt) wert) => Anzeigen(() =>
        {
            _schritt.Detail = wert.Schluessel;
            _schritt.Fortschritt = wert.Fortschritt;
        });
        public void Melden(SchrittMeldung meldung) => Anzeigen(() =>
        {
            _schritt.DetailAus(meldung.Schluessel, meldung.Werte);
            _schritt.Fortschritt = meldung.Prozent;
            _schritt.Kopierphase = meldung.Kopierphase;
        });
        private void Anzeigen(Action setzen)
        {
            var sync = _ablauf._anzeige;
            if (sync is null || SynchronizationContext.Current == sync)
            {
                // This is checked again at execution time because posted reports can arrive after
                // the step has ended. This class has no Beenden of its own.
                if (_schritt.Laeuft)
                    setzen();
                return;
            }
            sync.Post(_ =>
            {
                if (_schritt.Laeuft)
                    setzen();
            }, null);
        }
    }

    /// <summary>
    /// Die Rückmeldung <i>innerhalb</i> eines Schritts (die <see cref="ISchrittRueckmeldung"/>):
    /// Transfer-Stände werden auf den Synchronisationskontext des Ablaufs gebracht.
    /// Nach <see cref="Beenden"/> meldet der Schritt nichts mehr nach; ist das Netz frei,
    /// wird der Vorab gestartet.
    /// </summary>
    private sealed class SchrittMelder : ISchrittRueckmeldung
    {
        private readonly EinrichtungsAblauf _ablauf;
        private readonly EinrichtungsSchritt _schritt;
        private volatile bool _aktiv = true;

        public SchrittMelder(EinrichtungsAblauf ablauf, EinrichtungsSchritt schritt)
        {
            _ablauf = ablauf;
            _schritt = schritt;
        }

        public void Beenden() => _aktiv = false;

        public void Transfer(TransferStand stand)
        {
            var sync = _ablauf._anzeige;
            if (sync is null || SynchronizationContext.Current == sync)
            {
                Zeigen();
                return;
            }
            sync.Post(_ => Zeigen(), null);

            void Zeigen()
            {
                if (!_aktiv)
                    return;
                _schritt.Transfer = stand;
            }
        }

        public void NetzFrei()
        {
            // A melder that has already ended no longer starts a pre-download for its step.
            if (_aktiv) _ablauf.VorabStarten();
        }
    }
}
