using System;
using System.IO;
using System.Threading;

namespace BribeRio.SharedModels.Update
{
    /// <summary>
    /// Dateisperre für den Wechsel von Dateien auf der Platte. Wer sie hält, hat die
    /// Sperrdatei exklusiv geöffnet.
    /// </summary>
    public static class ErsetzenSperre
    {
        /// <summary>
        /// Lies under the machine-wide data folder, so all users and processes on the machine
        /// contend for the same file.
        /// </summary>
        public static string StandardPfad => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BribeRio", "ersetzen.sperre");

        /// <summary>
        /// Hält die Sperre oder gibt nach der Wartezeit auf (<c>null</c>). Beendet der Halter den
        /// Prozess, gibt das Betriebssystem die Sperre frei. Die Sperrdatei wird beim Schließen
        /// gelöscht (<see cref="FileOptions.DeleteOnClose"/>).
        /// </summary>
        public static IDisposable? Versuche(string pfad, TimeSpan warten)
        {
            // The deadline is fixed once; a zero wait allows exactly one attempt.
            var ende = DateTime.UtcNow + warten;
            while (true)
            {
                try
                {
                    var ordner = Path.GetDirectoryName(pfad);
                    if (!string.IsNullOrEmpty(ordner))
                    {
                        // Inside the try, so a failure to create the folder is retried like a held
                        // lock.
                        Directory.CreateDirectory(ordner);
                    }

                    // FileShare.None makes every other open fail until this stream is disposed.
                    return new FileStream(pfad, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                        FileShare.None, 1, FileOptions.DeleteOnClose);
                }
                catch (Exception x) when (x is IOException or UnauthorizedAccessException)
                {
                    if (DateTime.UtcNow >= ende)
                    {
                        return null;
                    }
                    Thread.Sleep(100);
                }
            }
        }
    }
}
