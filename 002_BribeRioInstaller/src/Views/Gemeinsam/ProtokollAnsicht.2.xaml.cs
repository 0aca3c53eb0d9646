/*
 * User control that shows the end of the installer log file, and can also be hosted in a window of
 * its own built by FensterErzeugen. Laden reads up to 400 lines through ProtokollLeser, optionally
 * only error lines, and then refreshes the log text, the empty message and the line count. It runs
 * on load, on a filter change, on the refresh button and after a language switch. The copy button
 * briefly shows a confirmation icon and label, which a two-second timer turns back.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;
using BribeRio.Installer.Views.Dialoge;

namespace BribeRio.Installer.Views.Gemeinsam;

/// Zeigt die Protokolldatei des Installers an.
///
/// <para>
/// Geladen werden die letzten <see cref="ANZAHL_ZEILEN" /> Zeilen über
/// <see cref="ProtokollLeser" />, auf Wunsch nur die Fehlerzeilen.
/// </para>
public partial class ProtokollAnsicht : UserControl
{
    private const int ANZAHL_ZEILEN = 400;

    private readonly string _pfad;
    /// <summary>
    /// Created on the first successful copy and reused afterwards; KopiertZurueck stops it.
    /// </summary>
    private DispatcherTimer _kopiertUhr;

    public ProtokollAnsicht() : this(InstallerLogService.GetLogFilePath())
    {
    }

    public ProtokollAnsicht(string pfad)
    {
        _pfad = pfad;
        InitializeComponent();
        KopierenTextSetzen(false);
        Loaded += (_, _) => Laden();
        // The handler on the shared language instance is removed on Unloaded, so a closed view is
        // not reloaded or kept alive by it.
        InstallerSprache.Instanz.PropertyChanged += SpracheGeaendert;
        Unloaded += (_, _) => InstallerSprache.Instanz.PropertyChanged -= SpracheGeaendert;
    }

    public static Window FensterErzeugen(Window besitzer, string pfad)
    {
        var fenster = new Window
        {
            Width = 780,
            Height = 520,
            MinWidth = 520,
            MinHeight = 320,
            ShowInTaskbar = false,
            WindowStartupLocation = besitzer != null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen,
            Content = new ProtokollAnsicht(pfad),
        };

        if (Application.Current?.TryFindResource("Ix.Fenster") is Style stil)
        {
            fenster.Style = stil;
        }

        if (besitzer != null)
        {
            fenster.Owner = besitzer;
            fenster.Icon = besitzer.Icon;
        }

        // Bound rather than set once, so the title follows a language switch while the window is
        // open.
        fenster.SetBinding(Window.TitleProperty, new Binding("[Lauf.Protokoll.Titel]")
        {
            Source = InstallerSprache.Instanz,
            Mode = BindingMode.OneWay,
        });
        FensterGroesse.AufArbeitsflaecheBegrenzen(fenster);
        InstallerDarstellung.TitelleisteFrueh(fenster);
        return fenster;
    }

    private void SpracheGeaendert(object sender, PropertyChangedEventArgs e)
    {
        // Only a change of the language itself triggers relabeling and a reload.
        if (e.PropertyName != "Sprache")
        {
            return;
        }

        KopierenTextSetzen(false);
        Laden();
    }

    internal void Laden()
    {
        var sprache = InstallerSprache.Instanz;
        var nurFehler = NurFehler.IsChecked == true;
        var zeilen = ProtokollLeser.LetzteZeilen(_pfad, ANZAHL_ZEILEN, nurFehler);

        Inhalt.Text = string.Join(Environment.NewLine, zeilen);
        // Hidden rather than Collapsed, so the text box keeps its layout space.
        Inhalt.Visibility = zeilen.Count > 0 ? Visibility.Visible : Visibility.Hidden;
        LeerText.Visibility = zeilen.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // The "no errors" message fits only when the error filter is on and the file exists;
        // otherwise the log counts as empty.
        LeerText.Text = sprache.T(nurFehler && File.Exists(_pfad)
            ? "Lauf.Protokoll.KeineFehler"
            : "Lauf.Protokoll.Leer");
        Umfang.Text = zeilen.Count > 0
            ? sprache.F("Lauf.Protokoll.Zeilen", new object[] { zeilen.Count, Path.GetFileName(_pfad) })
            : Path.GetFileName(_pfad);
        Umfang.ToolTip = new ToolTip
        {
            Style = TryFindResource("Ix.ToolTip") as Style,
            Content = _pfad,
        };
        Inhalt.ScrollToEnd();
    }

    private void Filter_Geaendert(object sender, RoutedEventArgs e)
    {
        // Filter events can fire before the control is loaded; in that case reading is left to the
        // Loaded handler.
        if (IsLoaded)
        {
            Laden();
        }
    }

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        Laden();
    }

    private void Kopieren_Click(object sender, RoutedEventArgs e)
    {
        // A selection is copied if there is one, else the whole shown log; nothing changes when
        // there is no text or the clipboard call fails.
        var text = string.IsNullOrEmpty(Inhalt.SelectedText) ? Inhalt.Text : Inhalt.SelectedText;
        if (string.IsNullOrEmpty(text) || !MainWindow.InZwischenablage(text))
        {
            return;
        }

        KopierenTextSetzen(true);
        _kopiertUhr ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _kopiertUhr.Stop();
        // Removing before adding keeps a single Tick handler on the reused timer; Stop then Start
        // restarts the two seconds on repeated clicks.
        _kopiertUhr.Tick -= KopiertZurueck;
        _kopiertUhr.Tick += KopiertZurueck;
        _kopiertUhr.Start();
    }

    private void KopiertZurueck(object sender, EventArgs e)
    {
        _kopiertUhr?.Stop();
        KopierenTextSetzen(false);
    }

    private void KopierenTextSetzen(bool kopiert)
    {
        KopierenSymbol.Kind = kopiert ? PackIconKind.Check : PackIconKind.ContentCopy;
        KopierenText.Text = InstallerSprache.Instanz.T(kopiert ? "Lauf.Knopf.Kopiert" : "Lauf.Protokoll.Kopieren");
        // The automation name uses the label without access-key underscores.
        AutomationProperties.SetName(KnopfKopieren, Zugriffstaste.Ohne(KopierenText.Text));
    }

    private void Ordner_Click(object sender, RoutedEventArgs e)
    {
        OeffnenAnbieten.DateiZeigen(Window.GetWindow(this), _pfad);
    }

    private void Editor_Click(object sender, RoutedEventArgs e)
    {
        OeffnenAnbieten.DateiOeffnen(Window.GetWindow(this), _pfad);
    }

    private void Schliessen_Click(object sender, RoutedEventArgs e)
    {
        Window.GetWindow(this)?.Close();
    }
}
