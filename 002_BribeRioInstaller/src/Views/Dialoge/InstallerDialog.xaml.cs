/*
 * Builds and shows a dialog with one fixed layout. The constructor sets title, text, icon and
 * colour from the DialogArt. It shows the secondary button, cancel button and details only when
 * their texts are not blank, picks the Escape button and sets screen-reader names. Zeigen creates
 * the dialog, attaches an owner or centres it on the screen, marks it modal and returns Ergebnis
 * after ShowDialog; Hinweis and JaNein are thin wrappers over Zeigen. Every button handler goes
 * through Schliessen, which stores Ergebnis before the window ends.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BribeRio.Installer.Services;
using BribeRio.Installer.Views.Gemeinsam;

namespace BribeRio.Installer.Views.Dialoge
{
    /// <summary>
    /// Immer gleich aufgebaute Dialoge: Symbol, Titel, Text, optionale Details
    /// zum Kopieren und bis zu drei Knöpfe. Eine Vorlage für alle Fälle.
    /// </summary>
    public partial class InstallerDialog : Window
    {
        /// <summary>
        /// Title, text and details are kept so that Kopieren_Click can build the clipboard text
        /// from them.
        /// </summary>
        private readonly string _titel;
        private readonly string _text;
        private readonly string _details;
        /// <summary>
        /// Only Zeigen sets this, and it does so before ShowDialog; Schliessen reads it to choose
        /// between ending through DialogResult or through Close.
        /// </summary>
        private bool _modal;

        /// <summary>
        /// If the window closes without a button handler running, for example through the title-bar
        /// close button, this keeps the default enum value.
        /// </summary>
        public DialogErgebnis Ergebnis { get; private set; }

        internal InstallerDialog(
            string titel, string text, DialogArt art,
            string primaer, string sekundaer = null, string details = null, string abbrechen = null)
        {
            InitializeComponent();

            _titel = titel;
            _text = text;
            // Blank details count as none, so the details area and copy button stay hidden and the
            // copied text leaves them out.
            _details = string.IsNullOrWhiteSpace(details) ? null : details;

            TitelText.Text = titel;
            InhaltText.Text = text;

            AutomationPropertiesSetzen(titel);
            ArtAnwenden(art);

            KnopfPrimaer.Content = primaer;
            // For Gefahr the confirming primary button also gets the danger style.
            if (art == DialogArt.Gefahr)
            {
                KnopfPrimaer.Style = (Style)FindResource("Ix.Knopf.Gefahr");
            }

            if (!string.IsNullOrWhiteSpace(sekundaer))
            {
                KnopfSekundaer.Content = sekundaer;
                KnopfSekundaer.Visibility = Visibility.Visible;
            }

            if (!string.IsNullOrWhiteSpace(abbrechen))
            {
                KnopfAbbrechen.Content = abbrechen;
                KnopfAbbrechen.Visibility = Visibility.Visible;
            }

            // Escape schließt mit dem sichtbaren "Abbrechen"-Knopf. Ohne einen
            // solchen zählt der sekundäre, sonst der primäre.
            var escKnopf = KnopfAbbrechen.Visibility == Visibility.Visible ? KnopfAbbrechen
                         : KnopfSekundaer.Visibility == Visibility.Visible ? KnopfSekundaer
                         : KnopfPrimaer;
            // Example: Hinweis has neither secondary nor cancel, so Escape presses Ok and gives
            // Primaer. JaNein has a secondary, so Escape presses Nein and JaNein returns false.
            escKnopf.IsCancel = true;

            if (_details != null)
            {
                DetailsBereich.Visibility = Visibility.Visible;
                DetailsText.Text = _details;
                KnopfKopieren.Visibility = Visibility.Visible;
            }

            DetailsBeschriftung.Text = Texte.Details;
            KnopfKopieren.Content = Texte.Kopieren;

            // Bildschirmleser bekommen die Knopftexte ohne Zugriffstasten-Zeichen.
            KnopfNamen(KnopfPrimaer, primaer);
            // KnopfNamen skips blank texts, so hidden buttons get no automation name.
            KnopfNamen(KnopfSekundaer, sekundaer);
            KnopfNamen(KnopfAbbrechen, abbrechen);
            KnopfNamen(KnopfDetails, Texte.Details);
            KnopfNamen(KnopfKopieren, Texte.Kopieren);

            // Die Titelleiste malt Windows nach den Farben, die hier noch
            // gelten, also vor dem Anzeigen.
            InstallerDarstellung.TitelleisteFrueh(this);

            // Fenster größer als die Arbeitsfläche springen beim Anzeigen aus dem
            // Monitor.
            FensterGroesse.AufArbeitsflaecheBegrenzen(this);

            // For Gefahr the first focus goes to the Escape button, unless that is the primary
            // itself, so a key press on the focused button picks the non-primary choice. Example:
            // Gefahr with a secondary button focuses the secondary.
            Loaded += (_, _) =>
                (art == DialogArt.Gefahr && escKnopf != KnopfPrimaer ? escKnopf : KnopfPrimaer).Focus();
        }

        /// <summary>
        /// Zeigt den Dialog modal und gibt die Antwort zurück. Mit dem Besitzer
        /// zentriert er sich im Programmfenster statt irgendwo auf dem Monitor.
        /// </summary>
        public static DialogErgebnis Zeigen(
            Window besitzer, string titel, string text, DialogArt art,
            string primaer, string sekundaer = null, string details = null, string abbrechen = null)
        {
            var dialog = new InstallerDialog(titel, text, art, primaer, sekundaer, details, abbrechen);

            // Only a visible owner is attached; otherwise the dialog centres itself on the screen.
            if (besitzer != null && besitzer.IsVisible)
            {
                dialog.Owner = besitzer;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Must be set before ShowDialog so that Schliessen ends the dialog through
            // DialogResult, which WPF accepts only on windows shown with ShowDialog.
            dialog._modal = true;
            dialog.ShowDialog();
            // Holds what Schliessen stored, or the default value if no button ended the dialog.
            return dialog.Ergebnis;
        }

        /// <summary>Reine Mitteilung mit einem Ok-Knopf.</summary>
        public static void Hinweis(Window besitzer, string titel, string text,
            DialogArt art = DialogArt.Info, string details = null)
        {
            // Without a secondary or cancel text, only Ok is visible, and it also takes Escape.
            Zeigen(besitzer, titel, text, art, Texte.Ok, null, details);
        }

        /// <summary>Ja/Nein-Frage, gibt true bei Ja zurück.</summary>
        public static bool JaNein(Window besitzer, string titel, string text,
            DialogArt art = DialogArt.Frage, string ja = null, string nein = null)
        {
            // Only the primary button counts as yes. Nein, Escape or closing the window all give
            // false.
            return Zeigen(besitzer, titel, text, art, ja ?? Texte.Ja, nein ?? Texte.Nein) == DialogErgebnis.Primaer;
        }

        // ---------- innen ----------

        internal bool DetailsOffen
        {
            // Reads the visibility of the text itself, not of the surrounding area, which the
            // constructor shows whenever details exist.
            get => DetailsText.Visibility == Visibility.Visible;
            set
            {
                DetailsText.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                // The arrow points down while open and right while closed.
                DetailsPfeil.Kind = value ? MaterialDesignThemes.Wpf.PackIconKind.ChevronDown
                                          : MaterialDesignThemes.Wpf.PackIconKind.ChevronRight;
            }
        }

        private void ArtAnwenden(DialogArt art)
        {
            // Info and any other value fall to the default. Fehler and Gefahr share the brush but
            // differ in icon.
            var (symbol, farbe) = art switch
            {
                DialogArt.Frage => (MaterialDesignThemes.Wpf.PackIconKind.HelpCircle, "Oo.Brush.AccentAlt"),
                DialogArt.Warnung => (MaterialDesignThemes.Wpf.PackIconKind.AlertCircle, "Oo.Brush.WarnInk"),
                DialogArt.Fehler => (MaterialDesignThemes.Wpf.PackIconKind.CloseCircle, "Oo.Brush.AlertStrong"),
                DialogArt.Gefahr => (MaterialDesignThemes.Wpf.PackIconKind.Alert, "Oo.Brush.AlertStrong"),
                _ => (MaterialDesignThemes.Wpf.PackIconKind.Information, "Oo.Brush.AccentAlt"),
            };

            Symbol.Kind = symbol;
            // Resource references keep the link to the key, so a brush swapped at run time
            // recolours the icon and its background area while the dialog is open.
            Symbol.SetResourceReference(Control.ForegroundProperty, farbe);
            SymbolFlaeche.SetResourceReference(Border.BackgroundProperty, farbe);
        }

        private void AutomationPropertiesSetzen(string titel)
        {
            AutomationProperties.SetName(this, titel);
        }

        private static void KnopfNamen(System.Windows.Controls.Button knopf, string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                AutomationProperties.SetName(knopf, Zugriffstaste.Ohne(text));
            }
        }

        private void Schliessen(DialogErgebnis ergebnis)
        {
            // Ergebnis is set first, so Zeigen can read it once ShowDialog returns.
            Ergebnis = ergebnis;
            if (_modal)
            {
                // Setting DialogResult ends a ShowDialog window: true only for the primary button,
                // false for all others.
                DialogResult = ergebnis == DialogErgebnis.Primaer;
            }
            else
            {
                // Path for windows that were not opened through Zeigen.
                Close();
            }
        }

        private void Primaer_Click(object sender, RoutedEventArgs e) => Schliessen(DialogErgebnis.Primaer);
        private void Sekundaer_Click(object sender, RoutedEventArgs e) => Schliessen(DialogErgebnis.Sekundaer);
        private void Abbrechen_Click(object sender, RoutedEventArgs e) => Schliessen(DialogErgebnis.Abgebrochen);
        private void Details_Click(object sender, RoutedEventArgs e) => DetailsOffen = !DetailsOffen;

        private void Kopieren_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the title, a blank line and the text, then a blank line and the details
                // if there are any.
                Clipboard.SetText(_titel + Environment.NewLine + Environment.NewLine + _text
                                  + (_details == null ? "" : Environment.NewLine + Environment.NewLine + _details));
                // The label changes to Kopiert as feedback and stays that way for the rest of the
                // dialog's life.
                KnopfKopieren.Content = Texte.Kopiert;
            }
            catch
            {
                // Die Zwischenablage ist manchmal belegt. Kopieren ist Feinwerk, kein Grund für Lärm.
            }
        }

        /// <summary>
        /// Each property calls T again on every read, so a language change shows up in the next
        /// dialog without a restart.
        /// </summary>
        internal static class Texte
        {
            // Zeitpunkt der Benutzung, nie des Ladens: die Texte dürfen sich
            // mitten im laufenden Programm umstellen.
            private static string T(string schluessel) => Localization.InstallerSprache.Instanz.T(schluessel);

            public static string Ok => T("Dialog.Knopf.Ok");
            public static string Ja => T("Dialog.Knopf.Ja");
            public static string Nein => T("Dialog.Knopf.Nein");
            public static string Abbrechen => T("Dialog.Knopf.Abbrechen");
            public static string Details => T("Dialog.Knopf.Details");
            public static string Kopieren => T("Dialog.Knopf.Kopieren");
            public static string Kopiert => T("Dialog.Knopf.Kopiert");
        }
    }
}
