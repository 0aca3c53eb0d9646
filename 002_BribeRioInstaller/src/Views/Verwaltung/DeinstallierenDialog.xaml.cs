using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;
using BribeRio.Installer.Views.Gemeinsam;
using BribeRio.Installer.Views.Kopf;

namespace BribeRio.Installer.Views.Verwaltung
{
    /// <summary>
    /// Der Deinstallier-Dialog.
    /// </summary>
    public partial class DeinstallierenDialog : Window
    {
        /// <summary>
        /// The model the dialog was built with. It is set once and is also the DataContext, so code
        /// and bindings read the same state.
        /// </summary>
        public DeinstallierenModell Modell { get; }

        /// <summary>
        /// InitializeComponent must run first: the named elements used in PhaseGewechselt and the
        /// Loaded handler only exist after it.
        /// </summary>
        internal DeinstallierenDialog(DeinstallierenModell modell)
        {
            InitializeComponent();
            Modell = modell;
            DataContext = modell;
            InstallerDarstellung.TitelleisteFrueh(this);
            FensterGroesse.AufArbeitsflaecheBegrenzen(this);

            // Only Phase triggers scrolling, focus and announcements. The derived flags are raised
            // right after it and would otherwise repeat the same work.
            modell.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(DeinstallierenModell.Phase))
                    PhaseGewechselt();
            };

            // Der zuerst greifbare Knopf ist bewusst Abbrechen, nicht Deinstallieren: Ein reflexhaftes
            // Enter soll nicht sofort deinstallieren.
            Loaded += (_, __) => KnopfAbbrechen.Focus();
        }

        /// <summary>
        /// Bringt die Anzeige beim Wechsel der Phase nach oben, setzt den Fokus und sagt den aktuellen
        /// Stand an.
        /// </summary>
        private void PhaseGewechselt()
        {
            // IstLaeuft is computed from the phase field, so it is already current here even
            // though the Phase setter has not yet raised it.
            if (Modell.IstLaeuft)
            {
                // The options section collapses when the run starts. Scrolling to the top keeps
                // the progress text in view.
                Rolle.ScrollToHome();
                LiveAnsage.Melden(LaufText);
            }
            if (Modell.IstFertig)
            {
                // One line per step that has a message, as "Schluessel: Meldung". If no step has a
                // message, the details box stays empty.
                Details.Text = string.Join(Environment.NewLine,
                    Modell.Zeilen.Where(z => z.HatMeldung).Select(z => z.Schluessel + ": " + z.Meldung));
                // Without this the view can keep its scroll position, which may now be below the
                // new result.
                Rolle.ScrollToHome();

                // Im Gescheitert-Fall liegt der Fokus auf Wiederholen, sonst auf Schließen.
                (Modell.KannWiederholen ? KnopfWiederholen : KnopfSchliessen).Focus();

                // This handler runs inside the Phase setter, before ErgebnisMelden has raised the
                // result texts. At Background priority the binding has updated ErgebnisTitelText
                // by the time it is announced.
                Dispatcher.BeginInvoke(() => LiveAnsage.Melden(ErgebnisTitelText),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>Wird ausgelöst, wenn der Deinstallieren-Knopf gedrückt wurde.</summary>
        public event Action? StartenAngefordert;

        /// <summary>Wird ausgelöst, wenn der Wiederholen-Knopf gedrückt wurde.</summary>
        public event Action? WiederholenAngefordert;

        /// <summary>Wird ausgelöst, wenn der Protokoll-Knopf gedrückt wurde.</summary>
        public event Action? ProtokollAngefordert;

        /// <summary>
        /// Nothing happens if no one subscribed; the dialog does not start anything itself.
        /// </summary>
        private void Deinstallieren_Click(object sender, RoutedEventArgs e)
            => StartenAngefordert?.Invoke();

        private void Wiederholen_Click(object sender, RoutedEventArgs e)
            => WiederholenAngefordert?.Invoke();

        private void Abbrechen_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>„Beenden“, sobald die Anwendung entfernt ist: dann endet der Installer; sonst schließt nur der Dialog.</summary>
        private void Schliessen_Click(object sender, RoutedEventArgs e)
        {
            if (Modell.AppEntfernt) Application.Current.Shutdown();
            else Close();
        }
        private void Protokoll_Click(object sender, RoutedEventArgs e)
            => ProtokollAngefordert?.Invoke();

        /// <summary>
        /// Solange die Deinstallation läuft, lässt sich das Fenster nicht schließen.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // This blocks every way of closing, including the title bar button and Alt+F4. Closing
            // resumes once the phase leaves Laeuft.
            if (Modell.IstLaeuft)
                e.Cancel = true;
            base.OnClosing(e);
        }
    }

    /// <summary>
    /// Die Phasen des Deinstallier-Dialogs.
    /// </summary>
    public enum DeinstallationsPhase
    {
        /// <summary>Fragt die Optionen ab.</summary>
        Optionen,
        /// <summary>Zeigt einen Deinstallations-Ablauf.</summary>
        Laeuft,
        /// <summary>Zeigt das Abschluss-Ergebnis.</summary>
        Fertig
    }

    /// <summary>
    /// Der Zustand des Dialogs. Die Optionen stehen vor dem Klick fest und kommen dann als
    /// <see cref="DeinstallationsOptionen"/> an.
    /// </summary>
    public sealed class DeinstallierenModell : INotifyPropertyChanged
    {
        private static InstallerSprache S => InstallerSprache.Instanz;

        public ObservableCollection<DeinstallationsZeile> Zeilen { get; } = new();

        /// <summary>
        /// A blank version becomes "", and ProgrammText then uses the text without a version. A
        /// blank instance becomes null, which disables the SQL option.
        /// </summary>
        public DeinstallierenModell(string appVersion, bool appLaeuft, string? sqlInstanz,
            bool claudeMoeglich, bool schnittstelleDa = false)
        {
            SchnittstelleDa = schnittstelleDa;
            AppVersion = string.IsNullOrWhiteSpace(appVersion) ? "" : appVersion.Trim();
            AppLaeuft = appLaeuft;
            SqlInstanz = string.IsNullOrWhiteSpace(sqlInstanz) ? null : sqlInstanz.Trim();
            ClaudeMoeglich = claudeMoeglich;
            // Keeps the computed texts in the chosen language. The language holds the model only
            // weakly, so a closed dialog's model does not stay subscribed.
            SprachWechsel.Anmelden(this, m => m.SpracheGewechselt());
        }

        /// <summary>Installierte Version, leer wenn keine bekannt ist.</summary>
        public string AppVersion { get; }

        public bool AppLaeuft { get; }

        /// <summary>Gefundene BribeRio-SQL-Server-Instanz, oder <c>null</c>: dann gibt es nichts zu fragen.</summary>
        public string? SqlInstanz { get; }

        public bool SqlMoeglich => SqlInstanz != null;

        /// <summary>Eine Schnittstelle ist eingerichtet und wird mit entfernt. <c>false</c>: nichts zu entfernen.</summary>
        public bool SchnittstelleDa { get; }

        public bool ClaudeMoeglich { get; }

        /// <summary>
        /// Keeping the data is the default, so the warning starts hidden.
        /// </summary>
        private bool _datenBehalten = true;

        /// <summary>Standard: Die Daten bleiben erhalten.</summary>
        public bool DatenBehalten
        {
            get => _datenBehalten;
            set
            {
                if (_datenBehalten != value)
                {
                    _datenBehalten = value;
                    Melde(nameof(DatenBehalten));
                    // DatenWarnungSichtbar is derived from this flag and has no notification of
                    // its own.
                    Melde(nameof(DatenWarnungSichtbar));
                }
            }
        }

        public bool DatenWarnungSichtbar => !_datenBehalten;

        private bool _sqlEntfernen;

        public bool SqlEntfernen
        {
            get => _sqlEntfernen;
            set
            {
                if (_sqlEntfernen != value)
                {
                    // The option can only turn on while an instance exists. The change is still
                    // raised, so a checkbox set to true without an instance flips back to
                    // unchecked.
                    _sqlEntfernen = value && SqlMoeglich;
                    Melde(nameof(SqlEntfernen));
                }
            }
        }

        /// <summary>Die gewaehlten Optionen; eine neue Instanz je Aufruf.</summary>
        public DeinstallationsOptionen OptionenErzeugen() => new DeinstallationsOptionen
        {
            DatenBehalten = DatenBehalten,
            SqlInstanz = SqlEntfernen ? SqlInstanz : null,
            SchnittstelleEntfernen = SchnittstelleDa
        };

        /// <summary>
        /// Die Optionen, mit denen gerade gelaufen wird — <em>nicht</em> immer ein frisches
        /// <see cref="OptionenErzeugen"/>. Ein neues aus den <em>aktuellen</em> Schaltern zu bauen macht
        /// die Anzeige bei einer Wiederholung falsch: Wer läuft, wird danach gefragt, was er tat, nicht
        /// danach, welche Schalter er gerade drückt.
        /// </summary>
        public DeinstallationsOptionen GestartetMit => _gestartetMit ?? OptionenErzeugen();

        /// <summary>
        /// This stays null until PlanUebernehmen runs; until then GestartetMit builds from the
        /// current switches.
        /// </summary>
        private DeinstallationsOptionen? _gestartetMit;

        // ---------------------------------------------------------------------
        // Phase
        // ---------------------------------------------------------------------

        private DeinstallationsPhase _phase;

        /// <summary>Steuert, welche Teile des Dialogs zu sehen sind und welche Knöpfe es gibt.</summary>
        public DeinstallationsPhase Phase
        {
            get => _phase;
            set
            {
                // Setting the same phase again raises nothing, so PhaseGewechselt does not
                // re-announce.
                if (_phase == value) return;
                _phase = value;
                Melde(nameof(Phase));
                Melde(nameof(IstOptionen));
                Melde(nameof(IstLaeuft));
                Melde(nameof(IstFertig));
                // KannWiederholen also depends on the result, so ErgebnisMelden raises it again.
                Melde(nameof(KannWiederholen));
                Melde(nameof(Titel));
            }
        }

        public bool IstOptionen => _phase == DeinstallationsPhase.Optionen;
        public bool IstLaeuft   => _phase == DeinstallationsPhase.Laeuft;
        public bool IstFertig   => _phase == DeinstallationsPhase.Fertig;

        // ---------------------------------------------------------------------
        // Läuft
        // ---------------------------------------------------------------------

        private Deinstallation? _plan;

        /// <summary>Uebernimmt einen Plan; die Schritte aendern ihren Stand nach dem Start, eine Kopie waere abgeschnitten.</summary>
        public void PlanUebernehmen(Deinstallation plan)
        {
            _plan = plan;
            // The options are taken from the plan itself, so a retry reports what it actually
            // runs.
            _gestartetMit = plan.Optionen;
            // On a retry the rows of the earlier plan are replaced, not added to.
            Zeilen.Clear();
            foreach (var schritt in plan.Schritte)
            {
                var zeile = new DeinstallationsZeile(schritt);
                // Any change in a step can change the progress and the current sentence, so both
                // are raised again.
                zeile.PropertyChanged += (_, __) => LaufMelden();
                Zeilen.Add(zeile);
            }
            // This raises both once, so the bar and sentence are right before the first step
            // changes.
            LaufMelden();
        }

        /// <summary>Anteil der erledigten Schritte in Prozenten, fuer die Fortschrittsleiste.</summary>
        public double Prozent => _plan?.Prozent ?? 0;

        /// <summary>
        /// Der laufende Schritt als ein lesbarer Satz, mit seinem Detail, falls es eines gibt.
        /// </summary>
        public string LaufSatz
        {
            get
            {
                // Only the first running step is named. With no running step, before the first or
                // after the last, the waiting text shows.
                var laufend = Zeilen.FirstOrDefault(z => z.Status == EinrichtungsSchrittStatus.Laeuft);
                if (laufend == null) return S.T("Verwaltung.Deinstallieren.Lauf.Warten");
                // A title "A" with detail "B" becomes "A … B"; with an empty detail it becomes "A
                // …".
                return string.IsNullOrWhiteSpace(laufend.Detail)
                    ? laufend.Titel + " …"
                    : laufend.Titel + " … " + laufend.Detail;
            }
        }

        private void LaufMelden()
        {
            Melde(nameof(Prozent));
            Melde(nameof(LaufSatz));
        }

        // ---------------------------------------------------------------------
        // Fertig
        // ---------------------------------------------------------------------

        private DeinstallationsGesamt _gesamt;
        private bool _neustartNoetig;

        /// <summary>Setzt das Ergebnis und wechselt auf die letzte Seite.</summary>
        public void ErgebnisSetzen(DeinstallationsGesamt gesamt, bool neustartNoetig)
        {
            // Both fields are set before the phase, so PhaseGewechselt already sees the final
            // KannWiederholen.
            _gesamt = gesamt;
            _neustartNoetig = neustartNoetig;
            Phase = DeinstallationsPhase.Fertig;
            // This comes after the phase switch; until it runs, bindings still show the earlier
            // result texts.
            ErgebnisMelden();
        }

        public DeinstallationsGesamt Gesamt => _gesamt;

        /// <summary>
        /// Erfolg und Hinweise bedeuten beide, dass die Anwendung entfernt ist. Nur Gescheitert nicht.
        /// </summary>
        public bool AppEntfernt => _gesamt is DeinstallationsGesamt.Erfolg or DeinstallationsGesamt.MitHinweisen;

        /// <summary>Wiederholen ist da, wo Wiederholen etwas helfen kann: nach einem Fehler.</summary>
        public bool KannWiederholen => IstFertig && _gesamt == DeinstallationsGesamt.Gescheitert;

        /// <summary>
        /// Gescheitert and any other value fall to Fehler.
        /// </summary>
        public AnzeigeArt ErgebnisArt => _gesamt switch
        {
            DeinstallationsGesamt.Erfolg        => AnzeigeArt.Ok,
            DeinstallationsGesamt.MitHinweisen  => AnzeigeArt.Warnung,
            _                                   => AnzeigeArt.Fehler
        };

        public string ErgebnisTitel => _gesamt switch
        {
            DeinstallationsGesamt.Erfolg        => S.T("Verwaltung.Deinstallieren.Ergebnis.Erfolg"),
            DeinstallationsGesamt.MitHinweisen  => S.T("Verwaltung.Deinstallieren.Ergebnis.Hinweise"),
            _                                   => S.T("Verwaltung.Deinstallieren.Ergebnis.Gescheitert")
        };

        public string ErgebnisText
        {
            get
            {
                var text = _gesamt switch
                {
                    DeinstallationsGesamt.Erfolg        => S.T("Verwaltung.Deinstallieren.Ergebnis.Erfolg.Text"),
                    DeinstallationsGesamt.MitHinweisen  => S.T("Verwaltung.Deinstallieren.Ergebnis.Hinweise.Text"),
                    _                                   => S.T("Verwaltung.Deinstallieren.Ergebnis.Gescheitert.Text")
                };
                // The restart note is appended as a further sentence, separated by a space.
                return _neustartNoetig ? text + " " + S.T("Verwaltung.Deinstallieren.Ergebnis.Neustart") : text;
            }
        }

        private void ErgebnisMelden()
        {
            Melde(nameof(Gesamt));
            Melde(nameof(AppEntfernt));
            Melde(nameof(KannWiederholen));
            Melde(nameof(ErgebnisArt));
            Melde(nameof(ErgebnisTitel));
            Melde(nameof(ErgebnisText));
            // Both button texts depend on AppEntfernt, which changes with the result.
            Melde(nameof(SchliessenText));
            Melde(nameof(SchliessenName));
        }

        // ---------------------------------------------------------------------
        // Anzeige
        // ---------------------------------------------------------------------

        public string Titel => _phase switch
        {
            DeinstallationsPhase.Laeuft  => S.T("Verwaltung.Deinstallieren.Titel.Laeuft"),
            DeinstallationsPhase.Fertig  => S.T("Verwaltung.Deinstallieren.Titel.Fertig"),
            _                            => S.T("Verwaltung.Deinstallieren.Titel")
        };

        public string ProgrammText
            => string.IsNullOrEmpty(AppVersion)
                ? S.T("Verwaltung.Deinstallieren.Programm.TextOhne")
                : S.F("Verwaltung.Deinstallieren.Programm.Text", AppVersion);

        /// <summary>
        /// The data folder is fixed here, not taken from the plan or options.
        /// </summary>
        public string DatenText
            => S.F("Verwaltung.Deinstallieren.Daten.Text", "C:\\BribeRio_Data");

        public string DatenWarnung
            => S.F("Verwaltung.Deinstallieren.Daten.Warnung", "C:\\BribeRio_Data");

        public string SqlText
            => SqlInstanz != null
                ? S.F("Verwaltung.Deinstallieren.Sql.Text", SqlInstanz)
                : S.T("Verwaltung.Deinstallieren.Sql.Keiner");

        /// <summary>
        /// "Beenden" once the application is gone; otherwise the dialog only closes.
        /// </summary>
        public string SchliessenText
            => AppEntfernt ? S.T("Verwaltung.Deinstallieren.Knopf.Beenden")
                           : S.T("Verwaltung.Deinstallieren.Knopf.Schliessen");

        /// <summary>
        /// This is the automation name for the close button, derived from its visible text.
        /// </summary>
        public string SchliessenName => Zugriffstaste.Ohne(SchliessenText);

        /// <summary>
        /// Only the language-dependent texts are raised. The rows update their own texts.
        /// </summary>
        public void SpracheGewechselt()
        {
            foreach (var n in new[]
            {
                nameof(Titel), nameof(ProgrammText), nameof(DatenText), nameof(DatenWarnung),
                nameof(SqlText), nameof(ErgebnisTitel), nameof(ErgebnisText), nameof(SchliessenText), nameof(SchliessenName),
                nameof(LaufSatz)
            })
            {
                Melde(n);
            }
            foreach (var zeile in Zeilen)
                zeile.SpracheGewechselt();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Melde(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Eine Schrittzeile des Dialogs; reicht die Änderungen ihres Schritts an die Anzeige weiter.
    /// </summary>
    public sealed class DeinstallationsZeile : INotifyPropertyChanged
    {
        private static InstallerSprache S => InstallerSprache.Instanz;

        private readonly DeinstallationsSchritt _schritt;

        public DeinstallationsZeile(DeinstallationsSchritt schritt)
        {
            _schritt = schritt;
            _schritt.PropertyChanged += (_, e) =>
            {
                // The step's property name is passed on unchanged. A null name becomes "", which
                // WPF treats as "all properties changed".
                Melde(e.PropertyName ?? "");
                if (e.PropertyName == nameof(DeinstallationsSchritt.Status))
                {
                    // Both depend on Status.
                    Melde(nameof(StatusText));
                    Melde(nameof(Tag));
                }
                // BeimNeustart only changes the text of finished steps.
                if (e.PropertyName == nameof(DeinstallationsSchritt.BeimNeustart))
                    Melde(nameof(StatusText));
            };
        }

        public string Schluessel => _schritt.Schluessel;
        public EinrichtungsSchrittStatus Status => _schritt.Status;
        public string Meldung => _schritt.Meldung;
        public string Detail => _schritt.Detail;
        public bool HatMeldung => !string.IsNullOrWhiteSpace(_schritt.Meldung);

        /// <summary>
        /// The row title comes from a text key formed from the step key.
        /// </summary>
        public string Titel => S.T("Verwaltung.Deinstallieren.Schritt." + _schritt.Schluessel);

        /// <summary>
        /// A finished step that completes on restart gets its own text. Unknown states count as
        /// open.
        /// </summary>
        public string StatusText => _schritt.Status switch
        {
            EinrichtungsSchrittStatus.Laeuft        => S.T("Verwaltung.Deinstallieren.Stand.Laeuft"),
            EinrichtungsSchrittStatus.Fertig        => _schritt.BeimNeustart
                                                        ? S.T("Verwaltung.Deinstallieren.Stand.Neustart")
                                                        : S.T("Verwaltung.Deinstallieren.Stand.Fertig"),
            EinrichtungsSchrittStatus.Uebersprungen => S.T("Verwaltung.Deinstallieren.Stand.Uebersprungen"),
            EinrichtungsSchrittStatus.Fehler        => S.T("Verwaltung.Deinstallieren.Stand.Fehler"),
            _                                       => S.T("Verwaltung.Deinstallieren.Stand.Offen")
        };

        /// <summary>Der Wert fuer die Darstellung: Fertig und Uebersprungen gelten beide als erledigt.</summary>
        public string Tag => _schritt.Status switch
        {
            EinrichtungsSchrittStatus.Laeuft                                 => "Aktiv",
            EinrichtungsSchrittStatus.Fertig or EinrichtungsSchrittStatus.Uebersprungen => "Erledigt",
            EinrichtungsSchrittStatus.Fehler                                 => "Fehler",
            _                                                                => "Offen"
        };

        /// <summary>
        /// Tag holds fixed, untranslated values and needs no refresh.
        /// </summary>
        public void SpracheGewechselt()
        {
            Melde(nameof(Titel));
            Melde(nameof(StatusText));
        }

        public override string ToString() => Titel + " — " + StatusText;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Melde(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
