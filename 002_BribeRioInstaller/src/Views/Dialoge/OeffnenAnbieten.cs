/*
 * Tries to open a link, reveal a file or open a file through OeffnenHelfer. When that reports
 * failure, it shows an info dialog whose details hold the target so the user can copy it.
 */
using System.IO;
using System.Windows;
using BribeRio.Installer.Services;

namespace BribeRio.Installer.Views.Dialoge
{
    /// <summary>
    /// Öffnet einen Link oder einen Pfad. Scheitert das Öffnen, steht die
    /// Adresse in einem Hinweis zum Kopieren da.
    /// </summary>
    internal static class OeffnenAnbieten
    {
        private static string T(string schluessel) => Localization.InstallerSprache.Instanz.T(schluessel);

        public static void Link(Window besitzer, string adresse)
        {
            if (!OeffnenHelfer.Link(adresse))
            {
                Anbieten(besitzer, adresse);
            }
        }

        public static void DateiZeigen(Window besitzer, string pfad)
        {
            // If revealing the file fails, the folder that contains it is opened instead; the path
            // is offered only when both attempts fail.
            if (OeffnenHelfer.DateiZeigen(pfad) || OeffnenHelfer.Ordner(Path.GetDirectoryName(pfad)))
            {
                return;
            }
            Anbieten(besitzer, pfad);
        }

        public static void DateiOeffnen(Window besitzer, string pfad)
        {
            if (!OeffnenHelfer.DateiOeffnen(pfad))
            {
                Anbieten(besitzer, pfad);
            }
        }

        internal static void Anbieten(Window besitzer, string ziel)
        {
            // The body text depends on OeffnenHelfer.DarfOeffnen(null): true picks the error text,
            // false picks the other text.
            string grund = OeffnenHelfer.DarfOeffnen(null) ? T("Dialog.Oeffnen.Fehler.Text")
                                                           : T("Dialog.Oeffnen.Fremd.Text");
            InstallerDialog.Hinweis(besitzer, T("Dialog.Oeffnen.Titel"), grund,
                DialogArt.Info, details: ziel);
        }
    }
}
