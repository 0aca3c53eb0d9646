using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using BribeRio.Installer.Views.Kopf;

namespace BribeRio.Installer.Views.Einrichtung;

/// <summary>
/// Die Ansicht während der Einrichtung: der aktuelle Satz, der Hinweis auf das
/// Schließen danach, und die Knöpfe für Protokoll, Stoppen und Wiederholen.
/// Wechsel der Phase setzen den Fokus auf den passenden Knopf.
/// </summary>
public partial class LaufAnsicht : UserControl
{
    /// <summary>
    /// Enthält der Text etwas, das nicht nur aus Leerraum besteht?
    /// </summary>
    public static readonly IValueConverter NichtLeer = new NichtLeerKonverter();

    /// <summary>
    /// Das Häkchen nach dem Kopieren, sonst das Kopiersymbol.
    /// </summary>
    public static readonly IValueConverter KopiertSymbol = new KopiertSymbolKonverter();

    private MainViewModel? _vm;

    public LaufAnsicht()
    {
        InitializeComponent();

        // Ein neuer Satz und der Hinweis auf das Schließen danach melden sich
        // der Live-Ansage, sobald sie sichtbar sind.
        SatzText.TargetUpdated += (_, _) =>
        {
            // TargetUpdated fires only for bindings that set NotifyOnTargetUpdated. Updates made
            // while the area is hidden are not announced.
            if (SatzFlaeche.IsVisible)
            {
                LiveAnsage.Melden(SatzFlaeche);
            }
        };
        SchliesstDanach.IsVisibleChanged += (_, e) =>
        {
            // Matches only a boxed true. Hiding is not announced.
            if (e.NewValue is true)
            {
                LiveAnsage.Melden(SchliesstDanach);
            }
        };
        DataContextChanged += (_, _) => Anbinden(DataContext as MainViewModel);
    }

    private void Anbinden(MainViewModel? vm)
    {
        // Detaches from the previous view model so a replaced one no longer moves focus here.
        if (_vm is not null)
        {
            _vm.PropertyChanged -= VmGeaendert;
        }

        _vm = vm;
        if (_vm is not null)
        {
            _vm.PropertyChanged += VmGeaendert;
        }
    }

    private void VmGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.Phase) || _vm is null)
        {
            return;
        }

        switch (_vm.Phase)
        {
            case EinrichtungsPhase.Laeuft:
                // ContextIdle runs later than Input. By then layout and pending input are done,
                // and LaufFokussieren checks the state again.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(LaufFokussieren));
                break;

            case EinrichtungsPhase.Fehler:
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    if (KnopfErneut.IsVisible)
                    {
                        KnopfErneut.Focus();
                    }
                }));
                break;
        }
    }

    private void LaufFokussieren()
    {
        // The phase may have changed before this runs. Focus already inside the view is not taken
        // away.
        if (_vm?.Phase != EinrichtungsPhase.Laeuft || !IsVisible || IsKeyboardFocusWithin)
        {
            return;
        }

        // A disabled stop button cannot take focus, so the log button is used instead.
        if (KnopfStoppen.IsVisible && KnopfStoppen.IsEnabled)
        {
            KnopfStoppen.Focus();
        }
        else if (KnopfProtokoll.IsVisible)
        {
            KnopfProtokoll.Focus();
        }
    }

    /// <summary>Enthält der Text etwas?</summary>
    private sealed class NichtLeerKonverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is string text && !string.IsNullOrWhiteSpace(text);

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>Das Häkchen nach dem Kopieren, sonst das Kopiersymbol.</summary>
    private sealed class KopiertSymbolKonverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? PackIconKind.Check : PackIconKind.ContentCopy;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
