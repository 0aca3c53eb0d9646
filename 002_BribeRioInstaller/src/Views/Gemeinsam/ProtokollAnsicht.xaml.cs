/*
 * Shows at most the last 400 lines of a log file, optionally only the error lines, read anew on
 * load, on filter toggles, on refresh and on language changes. The copy button copies the
 * selection or the whole text, then shows a copied state for two seconds before a timer switches
 * it back. FensterErzeugen wraps a new view in its own sized, styled window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;
using BribeRio.Installer.Views.Dialoge;

namespace BribeRio.Installer.Views.Gemeinsam;

/// <summary>
/// Zeigt das Ablaufprotokoll: die letzten Zeilen der Protokolldatei, wahlweise
/// nur die Fehler. Der Inhalt lässt sich kopieren, im Ordner zeigen oder im
/// Editor öffnen.
/// </summary>
public partial class ProtokollAnsicht : UserControl
{
    private readonly string _pfad;
    private DispatcherTimer? _kopiertUhr;

    /// <summary>
    /// Without a path, the installer's own log file is shown.
    /// </summary>
    public ProtokollAnsicht()
        : this(InstallerLogService.GetLogFilePath())
    {
    }

    public ProtokollAnsicht(string pfad)
    {
        _pfad = pfad;
        InitializeComponent();

        KopierenTextSetzen(kopiert: false);
        // Reading waits for Loaded; Filter_Geaendert skips reloads until then.
        Loaded += (_, _) => Laden();

        InstallerSprache.Instanz.PropertyChanged += SpracheGeaendert;
        // The language instance is shared, so the handler is removed on Unloaded to stop it
        // calling into a view that is gone.
        Unloaded += (_, _) => InstallerSprache.Instanz.PropertyChanged -= SpracheGeaendert;
    }

    /// <summary>
    /// Erzeugt ein eigenes Fenster für die Protokollansicht.
    /// </summary>
    public static Window FensterErzeugen(Window? besitzer, string pfad)
    {
        var fenster = new Window
        {
            Width = 780,
            Height = 520,
            MinWidth = 520,
            MinHeight = 320,
            ShowInTaskbar = false,
            WindowStartupLocation = besitzer is not null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen,
            Content = new ProtokollAnsicht(pfad)
        };

        // Den Fensterstil der Einrichtung übernehmen, sofern vorhanden.
        if (Application.Current?.TryFindResource("Ix.Fenster") is Style stil)
        {
            fenster.Style = stil;
        }

        // Mit Besitzer steht das Fenster vor ihm und trägt sein Symbol.
        if (besitzer is not null)
        {
            fenster.Owner = besitzer;
            fenster.Icon = besitzer.Icon;
        }
        // Binding the title to the indexer key keeps it in step with language changes.
        fenster.SetBinding(Window.TitleProperty, new Binding("[Lauf.Protokoll.Titel]")
        {
            Source = InstallerSprache.Instanz,
            Mode = BindingMode.OneWay
        });

        FensterGroesse.AufArbeitsflaecheBegrenzen(fenster);
        InstallerDarstellung.TitelleisteFrueh(fenster);
        return fenster;
    }

    private void SpracheGeaendert(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(InstallerSprache.Sprache))
        {
            return;
        }

        // The copy label is localized, so it is reset along with the reloaded text.
        KopierenTextSetzen(kopiert: false);
        Laden();
    }

    /// <summary>
    /// Liest die letzten Zeilen der Protokolldatei neu ein, wahlweise nur die
    /// Fehler, und setzt Leertext und Umfang.
    /// </summary>
    internal void Laden()
    {
        InstallerSprache sprache = InstallerSprache.Instanz;
        bool nurFehler = NurFehler.IsChecked == true;
        IReadOnlyList<string> zeilen = ProtokollLeser.LetzteZeilen(
            _pfad, 400, nurFehler);

        Inhalt.Text = string.Join(Environment.NewLine, zeilen);
        // Hidden keeps the text box's layout space while the empty text is shown.
        Inhalt.Visibility = zeilen.Count > 0 ? Visibility.Visible : Visibility.Hidden;
        LeerText.Visibility = zeilen.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // With the error filter on and the file present, an empty result means no errors; a
        // missing file always shows the plain empty text.
        LeerText.Text = sprache.T(nurFehler && File.Exists(_pfad)
            ? "Lauf.Protokoll.KeineFehler"
            : "Lauf.Protokoll.Leer");

        // For example, 12 lines give the count 12 plus the file name; with no lines only the file
        // name appears.
        Umfang.Text = zeilen.Count > 0
            ? sprache.F("Lauf.Protokoll.Zeilen", zeilen.Count, Path.GetFileName(_pfad))
            : Path.GetFileName(_pfad);
        Umfang.ToolTip = new ToolTip
        {
            Style = TryFindResource("Ix.ToolTip") as Style,
            Content = _pfad
        };

        // Scrolls to the end so the newest lines are visible.
        Inhalt.ScrollToEnd();
    }

    private void Filter_Geaendert(object sender, RoutedEventArgs e)
    {
        if (IsLoaded)
        {
            Laden();
        }
    }

    private void Neu_Click(object sender, RoutedEventArgs e) => Laden();

    private void Kopieren_Click(object sender, RoutedEventArgs e)
    {
        string zuKopieren = Inhalt.SelectedText.Length > 0 ? Inhalt.SelectedText : Inhalt.Text;
        // If there is nothing to copy or the clipboard call fails, the label stays unchanged.
        if (string.IsNullOrEmpty(zuKopieren) || !MainWindow.InZwischenablage(zuKopieren))
        {
            return;
        }

        KopierenTextSetzen(kopiert: true);
        // One timer is reused: Stop restarts the two seconds on a repeated click, and removing
        // before adding keeps exactly one Tick handler.
        _kopiertUhr ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _kopiertUhr.Stop();
        _kopiertUhr.Tick -= KopiertZurueck;
        _kopiertUhr.Tick += KopiertZurueck;
        _kopiertUhr.Start();
    }

    private void KopiertZurueck(object? sender, EventArgs e)
    {
        // Stopping makes the timer fire only once per copy.
        _kopiertUhr?.Stop();
        KopierenTextSetzen(kopiert: false);
    }

    private void KopierenTextSetzen(bool kopiert)
    {
        InstallerSprache sprache = InstallerSprache.Instanz;
        KopierenSymbol.Kind = kopiert ? PackIconKind.Check : PackIconKind.ContentCopy;
        KopierenText.Text = sprache.T(kopiert ? "Lauf.Knopf.Kopiert" : "Lauf.Protokoll.Kopieren");
        // The automation name drops the access-key underscores from the visible label.
        System.Windows.Automation.AutomationProperties.SetName(
            KnopfKopieren, Zugriffstaste.Ohne(KopierenText.Text));
    }

    private void Ordner_Click(object sender, RoutedEventArgs e) =>
        OeffnenAnbieten.DateiZeigen(Window.GetWindow(this), _pfad);

    private void Editor_Click(object sender, RoutedEventArgs e) =>
        OeffnenAnbieten.DateiOeffnen(Window.GetWindow(this), _pfad);

    /// <summary>
    /// The null check covers a view that is not hosted in a window.
    /// </summary>
    private void Schliessen_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
}
