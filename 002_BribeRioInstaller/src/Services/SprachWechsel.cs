using System.ComponentModel;

using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Services;

//Meldet eine Stelle an den Sprachwechsel an.
//
//Mit einer schwachen Referenz, sonst hielte der Anbieter die Ansicht lebendig. Der Handler meldet sich ab, sobald das Ziel verschwunden ist.
internal static class SprachWechsel
{
    public static void Anmelden<T>(T ziel, Action<T> beiWechsel) where T : class
    {
        // The handler holds only a weak reference. The strong link from the static instance to the
        // handler stays in place until a language change finds the target gone.
        var schwach = new WeakReference<T>(ziel);
        PropertyChangedEventHandler? handler = null;
        handler = (_, e) =>
        {
            // Only changes to the language property count. Other property notifications are
            // ignored.
            if (e.PropertyName != nameof(InstallerSprache.Sprache)) return;
            if (schwach.TryGetTarget(out var ansicht)) beiWechsel(ansicht);
            else InstallerSprache.Instanz.PropertyChanged -= handler;
        };
        InstallerSprache.Instanz.PropertyChanged += handler;
    }
}
