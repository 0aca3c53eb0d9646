/*
 * Shows an uninstall dialog bound to a DeinstallierenModell and raises events for start, retry and
 * log requests instead of doing that work itself. It reacts to the model's Phase changes: while
 * running, it scrolls to the top and announces the progress text; once finished, it lists the rows
 * that carry a message, focuses a follow-up button and announces the result.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using BribeRio.Installer.Services;
using BribeRio.Installer.Views.Gemeinsam;
using BribeRio.Installer.Views.Kopf;

namespace BribeRio.Installer.Views.Verwaltung;

/// <summary>
/// Der Dialog der Deinstallation. Solange die Deinstallation laeuft, laesst
/// er sich nicht schliessen.
/// </summary>
public partial class DeinstallierenDialog : Window
{
	internal DeinstallierenDialog(DeinstallierenModell modell)
	{
		this.InitializeComponent();
		this.Modell = modell;
		base.DataContext = modell;
		InstallerDarstellung.TitelleisteFrueh(this);
		FensterGroesse.AufArbeitsflaecheBegrenzen(this);
		// Only changes to "Phase" are handled here.
		modell.PropertyChanged += delegate(object? _, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Phase")
			{
				PhaseGewechselt();
			}
		};
		base.Loaded += delegate
		{
			KnopfAbbrechen.Focus();
		};
	}

	public DeinstallierenModell Modell { get; }

	public event Action? StartenAngefordert;

	public event Action? WiederholenAngefordert;

	public event Action? ProtokollAngefordert;

	private void Deinstallieren_Click(object sender, RoutedEventArgs e)
	{
		this.StartenAngefordert?.Invoke();
	}

	private void Wiederholen_Click(object sender, RoutedEventArgs e)
	{
		this.WiederholenAngefordert?.Invoke();
	}

	private void Abbrechen_Click(object sender, RoutedEventArgs e)
	{
		base.Close();
	}

	private void Schliessen_Click(object sender, RoutedEventArgs e)
	{
		base.Close();
	}

	private void Protokoll_Click(object sender, RoutedEventArgs e)
	{
		this.ProtokollAngefordert?.Invoke();
	}

	private void PhaseGewechselt()
	{
		if (this.Modell.IstLaeuft)
		{
			this.Rolle.ScrollToHome();
			LiveAnsage.Melden(this.LaufText);
		}
		if (this.Modell.IstFertig)
		{
			// Builds one line per row that has a message, formatted as "Schluessel: Meldung". Rows
			// without a message are skipped.
			this.Details.Text = string.Join(Environment.NewLine, this.Modell.Zeilen.Where((DeinstallationsZeile z) => z.HatMeldung).Select((DeinstallationsZeile z) => z.Schluessel + ": " + z.Meldung));
			this.Rolle.ScrollToHome();
			((this.Modell.KannWiederholen ? this.KnopfWiederholen : this.KnopfSchliessen)).Focus();
			// Queued at Background priority, so the announcement runs after higher-priority
			// dispatcher work.
			base.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
			{
				LiveAnsage.Melden(this.ErgebnisTitelText);
			});
		}
	}

	protected override void OnClosing(CancelEventArgs e)
	{
		// Blocks every close path while running, including the close buttons.
		if (this.Modell.IstLaeuft)
		{
			e.Cancel = true;
		}
		base.OnClosing(e);
	}
}
