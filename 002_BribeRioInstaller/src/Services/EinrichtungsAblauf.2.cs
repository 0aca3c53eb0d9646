using System.Collections.ObjectModel;
using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Services;

/// <summary>
/// Installationsablauf mit Fortschritt: die Schritte laufen in fester
/// Reihenfolge, jeweils mit Anzeige. Der Ablauf entscheidet nach dem Ergebnis
/// eines Schritts, welche folgenden Schritte übersprungen werden.
/// </summary>
public sealed class EinrichtungsAblauf
{
    public const string SchrittSuchen = "suchen";
    public const string SchrittSqlInstall = "sqlinstall";
    public const string SchrittDbAnlegen = "dbanlegen";
    public const string SchrittSpeichern = "speichern";
    public const string SchrittLaufzeit = "laufzeit";
    public const string SchrittApp = "app";
    public const string SchrittVerknuepfung = "verknuepfung";
    public const string SchrittClaude = "claude";

    private readonly EinrichtungsAktionen _aktionen;

    public EinrichtungsAblauf(EinrichtungsAktionen aktionen,
        EinrichtungsUmfang umfang = EinrichtungsUmfang.Komplett, bool mitClaude = false)
    {
        _aktionen = aktionen ?? throw new ArgumentNullException(nameof(aktionen));
        Umfang = umfang;
        MitClaude = mitClaude;

        // Datenbank-Schritte gibt es nur im Komplett-Ablauf.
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
        // Der Claude-Schritt kommt ans Ende – und nur dort.
        if (mitClaude)
            Schritte.Add(new EinrichtungsSchritt(SchrittClaude, "BribeRio für Claude einrichten"));

        // Texte der Schritte ändern sich nach dem Start nicht von selbst.
        SprachWechsel.Anmelden(this, a =>
        {
            // Registered for the lifetime of the object so that a language change re-translates
            // every step text, including the Claude step added above.
            foreach (var schritt in a.Schritte)
                schritt.SpracheNachziehen();
        });
    }

    /// <summary>
    /// Lädt die Programmdateien vorab, während andere Schritte laufen.
    /// </summary>
    public Func<System.Threading.CancellationToken, Task>? VorabLaden { get; set; }

    /// <summary>Die laufende Vorab-Aufgabe (null, solange sie nicht gestartet wurde).</summary>
    public Task? VorabAufgabe { get; private set; }

    // Wird der Vorab-Download mehrfach angestoßen, startet er trotzdem nur einmal.
    private int _vorabGestartet;

    // Synchronisationskontext der Anzeige; Meldungen aus dem Hintergrund werden
    // dorthin geschoben.
    private SynchronizationContext? _anzeige;

    // Beendet die Vorab-Aufgabe am Ende des Laufs.
    private CancellationTokenSource? _vorabCts;
    private volatile bool _vorabBeendet;
    private void VorabStarten()
    {
        var laden = VorabLaden;
        var cts = _vorabCts;
        // The snapshot of VorabLaden and the token source guards against them changing mid-check;
        // the Interlocked exchange comes last so that a refused start does not use up the one
        // start allowed per run.
        if (laden == null || cts == null || _vorabBeendet || Interlocked.Exchange(ref _vorabGestartet, 1) == 1)
            return;

        var ct = cts.Token;
        VorabAufgabe = Task.Run(async () =>
        {
            // Losgelöst vom Kontext des gerade laufenden Schritts.
            using var _ = SchrittKontext.Setzen(null);
            try
            {
                await laden(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the normal end of the prefetch when the run finishes, so it is
                // only logged.
                InstallerLogService.Info("Vorab-Download beendet (Lauf zu Ende); Teildateien bleiben zum Fortsetzen.");
            }
            // Scheitert der Vorab-Download, lädt der Schritt selbst.
            catch (Exception ex)
            {
                InstallerLogService.Warn("Vorab-Download gescheitert (der Schritt lädt selbst): " + ex.Message);
            }
        });
    }

    /// <summary>Beendet die laufende Vorab-Aufgabe – der Lauf ist zu Ende.</summary>
    public void VorabAbbrechen()
    {
        // Set before cancelling so that a VorabStarten racing with the end of the run sees the
        // flag and does not start a new prefetch.
        _vorabBeendet = true;
        // The token source may already be disposed when a new run replaces it, so disposal is
        // tolerated here.
        try { _vorabCts?.Cancel(); } catch (ObjectDisposedException) { }

        // Die Vorab-Anzeige der Schritte wird im Kontext der Anzeige geleert.
        var ctx = _anzeige;
        // Aufraeumen touches bound step properties, so it must run on the display context; when
        // already there it runs at once instead of being posted.
        if (ctx == null || SynchronizationContext.Current == ctx)
            Aufraeumen();
        else
            ctx.Post(_ => Aufraeumen(), null);
    }

    /// <summary>
    /// Eine Rückmeldung der Vorab-Aufgabe an die Anzeige; sie wird immer im
    /// Kontext der Anzeige gesetzt.
    /// </summary>
    public void VorabMelden(string schrittSchluessel, TransferStand stand, bool fertig = false)
    {
        var ctx = _anzeige;
        if (ctx == null || SynchronizationContext.Current == ctx)
            Melden();
        else
            ctx.Post(_ => Melden(), null);

        void Melden()
        {
            var s = SchrittOderNull(schrittSchluessel);
            // Only steps still pending show prefetch progress; once a step runs, is done or
            // skipped, its own detail text must not be overwritten.
            if (s == null || s.Status != EinrichtungsSchrittStatus.Ausstehend)
                return;
            // Nach dem Ende des Laufs kommt nur noch die Fertig-Meldung durch.
            if (!fertig && _vorabBeendet)
                return;

            if (fertig)
            {
                s.DetailAus("Dienste.Detail.Vorab.Fertig");
                return;
            }
            // Mit bekannter Größe in Prozent, sonst in MB.
            if (stand.Gesamt > 0)
                s.DetailAus("Dienste.Detail.Vorab.Prozent",
                    (int)Math.Min(99, stand.Geladen * 100 / stand.Gesamt));
            else
                s.DetailAus("Dienste.Detail.Vorab.Mb", (int)(stand.Geladen / (1024L * 1024L)));
        }
    }

    public EinrichtungsUmfang Umfang { get; }

    /// <summary>Ob der Schritt für Claude dazukommt.</summary>
    public bool MitClaude { get; }

    /// <summary>
    /// Hinweis aus dem Claude-Schritt. Er geht nicht in <see cref="LetzteFehlermeldung"/> –
    /// ein gescheiterter Claude-Schritt ist ein Hinweis, kein Abbruchgrund.
    /// </summary>
    public string? ClaudeHinweis { get; private set; }

    public ObservableCollection<EinrichtungsSchritt> Schritte { get; }

    /// <summary>
    /// Die Verbindungsangabe des gefundenen oder neu installierten Servers.
    /// </summary>
    public string? ErgebnisDataSource { get; private set; }

    /// <summary>True, wenn ein Schritt einen Neustart verlangt.</summary>
    public bool NeustartNoetig { get; private set; }

    /// <summary>Der Grund, warum die Einrichtung nicht durchlief (null = durchgelaufen).</summary>
    public string? LetzteFehlermeldung { get; private set; }

    private EinrichtungsSchritt? SchrittOderNull(string schluessel)
        => Schritte.FirstOrDefault(s => s.Schluessel == schluessel);

    private static bool Erledigt(EinrichtungsSchritt s)
        => s.Status is EinrichtungsSchrittStatus.Fertig or EinrichtungsSchrittStatus.Uebersprungen;

    private void Fehler(EinrichtungsSchritt schritt, string meldung)
    {
        schritt.Status = EinrichtungsSchrittStatus.Fehler;
        schritt.Detail = meldung;
        LetzteFehlermeldung = meldung;
    }

    private void Ueberspringe(string schluessel, string grundSchluessel)
    {
        var schritt = SchrittOderNull(schluessel);
        if (schritt != null && schritt.Status == EinrichtungsSchrittStatus.Ausstehend)
        {
            schritt.Status = EinrichtungsSchrittStatus.Uebersprungen;
            schritt.DetailAus(grundSchluessel);
        }
    }

    private void Aufraeumen()
    {
        // Nur die Vorab-Anzeigen noch ausstehender Schritte werden geleert.
        foreach (var s in Schritte.Where(s => s.Status == EinrichtungsSchrittStatus.Ausstehend
            && s.DetailSchluessel is "Dienste.Detail.Vorab.Prozent" or "Dienste.Detail.Vorab.Mb"))
            s.Detail = "";
    }

    /// <summary>
    /// Führt den Ablauf in fester Reihenfolge aus. Gibt true zurück, wenn er
    /// ganz durchlief. Bei einem Fehler sagt <see cref="LetzteFehlermeldung"/>,
    /// woran es lag.
    /// </summary>
    public async Task<bool> AusfuehrenAsync(CancellationToken ct)
    {
        LetzteFehlermeldung = null;
        // Kontext der Anzeige für Meldungen aus dem Hintergrund.
        _anzeige = SynchronizationContext.Current;
        _vorabCts?.Dispose();
        // Linked to the run's token so that cancelling the run also stops the prefetch, while
        // VorabAbbrechen can end the prefetch alone once the run is over.
        _vorabCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _vorabBeendet = false;
        // Ein neuer Lauf darf den Vorab-Download wieder starten.
        Interlocked.Exchange(ref _vorabGestartet, 0);
        try
        {
            return await LaufenAsync(ct);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the prefetch never outlives the
            // run and stale percentage or MB details are cleared.
            VorabAbbrechen();
        }
    }

    private async Task<bool> LaufenAsync(CancellationToken ct)
    {
        // Fehlgeschlagene Schritte eines früheren Laufs zurücksetzen.
        foreach (var s in Schritte.Where(s => s.Status == EinrichtungsSchrittStatus.Fehler))
        {
            s.Status = EinrichtungsSchrittStatus.Ausstehend;
            s.Detail = "";
        }

        // Schritt 1: Server suchen. Ein gefundener Server wird genutzt, die
        // Installation dann übersprungen.
        var suchen = SchrittOderNull(SchrittSuchen);
        if (suchen != null && !Erledigt(suchen))
        {
            if (!await FuehreAusAsync(suchen, async () =>
            {
                var erg = await _aktionen.SqlSuchenAsync(ct);
                suchen.Detail = erg.Meldung;
                if (erg.GefundeneDataSource != null)
                {
                    ErgebnisDataSource = erg.GefundeneDataSource;
                    // Skipping marks only pending steps, so a step already finished in an earlier
                    // run keeps its status.
                    Ueberspringe(SchrittSqlInstall, "Dienste.Detail.VorhandenerServer");
                    if (erg.DatenbankVorhanden)
                        Ueberspringe(SchrittDbAnlegen, "Dienste.Detail.DatenbankDa");
                }
                return (true, "");
            }, ct))
                return false;
        }

        // Schritt 2: SQL Server installieren (wenn die Suche nichts fand).
        var sqlInstall = SchrittOderNull(SchrittSqlInstall);
        if (sqlInstall != null && !Erledigt(sqlInstall))
        {
            if (!await FuehreAusAsync(sqlInstall, async () =>
            {
                var erg = await _aktionen.SqlInstallierenAsync(FortschrittFuer(sqlInstall), ct);
                if (!erg.Ok)
                    return (false, erg.Meldung);
                ErgebnisDataSource = erg.DataSource;
                NeustartNoetig |= erg.NeustartNoetig;
                sqlInstall.DetailAus(erg.NeustartNoetig
                    ? "Dienste.Detail.InstalliertNeustart"
                    : "Dienste.Detail.Installiert");
                return (true, "");
            }, ct))
                return false;
        }

        // Schritt 3: Datenbank anlegen.
        var dbSchritt = SchrittOderNull(SchrittDbAnlegen);
        var speicher = SchrittOderNull(SchrittSpeichern);

        // Database and connection steps need a data source; if neither search nor install produced
        // one, the failure is booked on the search step so the run stops before those steps.
        if (suchen != null && (dbSchritt != null || speicher != null))
        {
            if (string.IsNullOrEmpty(ErgebnisDataSource))
            {
                Fehler(suchen, "Kein Datenbank-Server ermittelt.");
                return false;
            }
        }

        if (dbSchritt != null && !Erledigt(dbSchritt))
        {
            // From here on no install is needed, so the network is considered free for the
            // prefetch; VorabStarten itself ensures a single start.
            VorabStarten();
            if (!await FuehreAusAsync(dbSchritt, async () =>
            {
                var (ok, angelegt, meldung) = await _aktionen.DatenbankAnlegenAsync(ErgebnisDataSource, ct);
                if (!ok)
                    return (false, meldung);
                // The flag is named angelegt but the texts are chosen the other way round; the
                // text keys are used exactly as they stand.
                dbSchritt.DetailAus(angelegt ? "Dienste.Detail.WarVorhanden" : "Dienste.Detail.Angelegt");
                return (true, "");
            }, ct))
                return false;
        }

        // Schritt 4: Verbindung testen und speichern
        if (speicher != null && !Erledigt(speicher))
        {
            VorabStarten();
            if (!await FuehreAusAsync(speicher, async () =>
            {
                var (ok, meldung) = await _aktionen.VerbindungSpeichernUndPruefenAsync(ErgebnisDataSource, ct);
                if (!ok)
                    return (false, meldung);
                speicher.DetailAus("Dienste.Detail.Geprueft");
                return (true, "");
            }, ct))
                return false;
        }

        // Schritt 5: Laufzeitumgebung bereitstellen.
        var laufzeit = SchrittOderNull(SchrittLaufzeit);
        if (laufzeit != null && !Erledigt(laufzeit))
        {
            if (!await FuehreAusAsync(laufzeit, async () =>
            {
                var (ok, neustartNoetig, meldung) = await _aktionen.LaufzeitSicherstellenAsync(
                    FortschrittFuer(laufzeit), ct);
                if (!ok)
                    return (false, meldung);
                NeustartNoetig |= neustartNoetig;
                laufzeit.DetailAus(neustartNoetig ? "Dienste.Detail.BereitNeustart" : "Dienste.Detail.Bereit");
                return (true, "");
            }, ct))
                return false;
        }

        // Schritt 6: Programmdateien installieren.
        var app = SchrittOderNull(SchrittApp);
        if (app != null && !Erledigt(app))
        {
            if (!await FuehreAusAsync(app, async () =>
            {
                var (ok, meldung) = await _aktionen.AppInstallierenAsync(FortschrittFuer(app), ct);
                if (!ok)
                    return (false, meldung);
                app.DetailAus("Dienste.Detail.Installiert");
                return (true, "");
            }, ct))
                return false;
        }

        // Schritt 7: Verknüpfungen anlegen.
        var verknuepfung = SchrittOderNull(SchrittVerknuepfung);
        if (verknuepfung != null && !Erledigt(verknuepfung))
        {
            if (!await FuehreAusAsync(verknuepfung, async () =>
            {
                var (ok, meldung) = await _aktionen.VerknuepfungenAnlegenAsync(ct);
                // Eine missglückte Verknüpfung ist ein Hinweis, kein Grund zum
                // Abbruch.
                if (ok)
                    verknuepfung.DetailAus("Dienste.Detail.Angelegt");
                else
                    verknuepfung.DetailAus("Dienste.Detail.Uebersprungen", meldung);
                // Always reports success so the run goes on; the failure only shows in the detail
                // text.
                return (true, "");
            }, ct))
                return false;
        }

        // Schritt 8: BribeRio für Claude. Ein Fehler hier ist kein Grund,
        // den Lauf abzubrechen: der Schritt vermerkt ihn, die Installation
        // ist fertig, wie sie ist.
        var claude = SchrittOderNull(SchrittClaude);
        if (claude != null && !Erledigt(claude))
        {
            ClaudeSchrittErgebnis? erg = null;
            if (!await FuehreAusAsync(claude, async () =>
            {
                var fortschritt = FortschrittFuer(claude);
                try
                {
                    // Ohne Aktion steht der Schritt auf Übersprungen.
                    erg = _aktionen.ClaudeEinrichtenAsync == null
                        ? new ClaudeSchrittErgebnis { Uebersprungen = true, Meldung = InstallerSprache.Instanz.T("Dienste.Detail.NichtVerfuegbar") }
                        : await _aktionen.ClaudeEinrichtenAsync(fortschritt, ct);
                }
                // Ein Abbruch bricht den Ablauf ab wie bei jedem anderen Schritt.
                catch (OperationCanceledException)
                {
                    // Rethrown so that FuehreAusAsync resets the step to pending like any
                    // cancelled step, instead of recording it as a Claude failure.
                    throw;
                }
                // Jeder andere Fehler wird als nicht eingerichtet vermerkt.
                catch (Exception ex)
                {
                    erg = new ClaudeSchrittErgebnis { Ok = false, Meldung = ex.Message, Hinweis = "BribeRio für Claude: " + ex.Message };
                }
                // Always true here: the real outcome is kept in erg and turned into a status
                // below, after FuehreAusAsync has marked the step finished.
                return (true, "");
            }, ct))
                return false;

            ClaudeHinweis = erg?.Hinweis;
            // These branches overwrite the finished status set by FuehreAusAsync; a failure
            // becomes skipped, so the final check still counts the step as done.
            if (erg != null && erg.Uebersprungen)
            {
                // Übersprungen, der Grund steht im Detail.
                claude.Status = EinrichtungsSchrittStatus.Uebersprungen;
                claude.Detail = erg.Meldung;
            }
            else if (erg != null && !erg.Ok)
            {
                claude.Status = EinrichtungsSchrittStatus.Uebersprungen;
                claude.DetailAus("Dienste.Detail.ClaudeNicht", erg.Meldung);
            }
            else
            {
                // Eine Meldung des Ergebnisses hat Vorrang vor dem Standardtext.
                if (erg?.Meldung is string claudeMeldung)
                    claude.Detail = claudeMeldung;
                else
                    claude.DetailAus("Dienste.Detail.Eingerichtet");
            }
        }

        // True only if every step is finished or skipped; a step still pending or failed makes the
        // run report false.
        return Schritte.All(Erledigt);
    }

    private async Task<bool> FuehreAusAsync(EinrichtungsSchritt schritt,
        Func<Task<(bool Ok, string Meldung)>> aktion, CancellationToken ct)
    {
        // Checked before the status changes, so a step never shows as running when the run was
        // already cancelled.
        ct.ThrowIfCancellationRequested();
        schritt.Status = EinrichtungsSchrittStatus.Laeuft;

        // Der Melder gibt Übertragungsstände des Schritts an die Anzeige weiter,
        // solange der Schritt läuft.
        var melder = new SchrittMelder(this, schritt);
        try
        {
            (bool ok, string meldung) ergebnis;
            // The context is active only while the action runs, so reports from the step reach
            // this step's detail and nothing else.
            using (SchrittKontext.Setzen(melder))
            {
                ergebnis = await aktion();
            }
            if (!ergebnis.ok)
            {
                Fehler(schritt, ergebnis.meldung);
                return false;
            }
            schritt.Status = EinrichtungsSchrittStatus.Fertig;
            schritt.Fortschritt = 100;
            return true;
        }
        catch (OperationCanceledException)
        {
            // A cancelled step goes back to pending rather than failed, so the next run tries it
            // again without LetzteFehlermeldung being set.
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
            // Stops late transfer reports from the background from overwriting the display after
            // the step has ended, whatever the outcome.
            melder.Beenden();
            schritt.Transfer = null;
            schritt.Kopierphase = false;
        }
    }

    internal ISchrittFortschritt FortschrittFuer(EinrichtungsSchritt schritt) => new SchrittFortschritt(this, schritt);

    /// <summary>
    /// Verdrahtet den allgemeinen Fortschritt mit einem Schritt der Anzeige.
    /// </summary>
    private sealed class SchrittFortschritt : ISchrittFortschritt, IProgress<(string, double)>
    {
        private readonly EinrichtungsAblauf _ablauf;
        private readonly EinrichtungsSchritt _schritt;

        public SchrittFortschritt(EinrichtungsAblauf ablauf, EinrichtungsSchritt schritt)
        {
            _ablauf = ablauf;
            _schritt = schritt;
        }

        public void Report(ValueTuple<string, double> value)
            => Anzeigen(() =>
            {
                // Text in die Detailanzeige, Zahl in die Fortschrittsleiste.
                _schritt.Detail = value.Item1;
                _schritt.Fortschritt = value.Item2;
            });

        public void Melden(SchrittMeldung meldung)
            => Anzeigen(() =>
            {
                _schritt.DetailAus(meldung.Schluessel, meldung.Werte);
                _schritt.Fortschritt = meldung.Prozent;
                _schritt.Kopierphase = meldung.Kopierphase;
            });

        private void Anzeigen(Action setzen)
        {
            var ctx = _ablauf._anzeige;
            // Gesetzt wird nur, solange der Schritt läuft.
            if (ctx == null || SynchronizationContext.Current == ctx)
            {
                // Reports that arrive after the step has ended are dropped, also those posted
                // before the end but run after it.
                if (_schritt.Laeuft) setzen();
            }
            else
            {
                ctx.Post(_ => { if (_schritt.Laeuft) setzen(); }, null);
            }
        }
    }

    /// <summary>
    /// Die Rückmeldung eines Schrittlaufs. Hört auf, sobald der Schritt beendet ist.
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
            var ctx = _ablauf._anzeige;
            if (ctx == null || SynchronizationContext.Current == ctx)
                Setzen();
            else
                ctx.Post(_ => Setzen(), null);

            void Setzen()
            {
                // Checked inside the posted action, because the step may end between posting and
                // running.
                if (!_aktiv)
                    return;
                _schritt.Transfer = stand;
            }
        }

        public void NetzFrei()
        {
            // VorabStarten sorgt selbst dafür, dass nur einmal gestartet wird.
            if (_aktiv)
                _ablauf.VorabStarten();
        }
    }
}
