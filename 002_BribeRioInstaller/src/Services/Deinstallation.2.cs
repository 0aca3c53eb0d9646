using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Installer.Services;

/// <summary>
/// Der Deinstallations-Modus des Installers: <c>BribeRio.Installer.exe --deinstallieren</c>
/// entfernt der Reihe nach Anwendung, Programm, Verknuepfungen, Eintrag, bei Bedarf die
/// SQL-Server-Instanz und die Daten, zuletzt den Installer selbst und die Registry-Reste.
/// </summary>
public sealed class Deinstallation
{
  // Die Schritt-Schluessel — Namen in der Moduswahl und im Log.
  public const string SchrittBeenden = "beenden";
  public const string SchrittProgramm = "programm";
  public const string SchrittVerknuepfungen = "verknuepfungen";
  public const string SchrittEintrag = "eintrag";
  public const string SchrittSql = "sql";
  public const string SchrittDaten = "daten";
  public const string SchrittInstaller = "installer";
  public const string SchrittRegistry = "registry";

  /// <summary>
  /// Platzhalter fuer eine Instanz, die erst im Lauf festgelegt wird — <see
  /// cref="SqlInstanzEntfernbar"/> gibt sie nie zum Loeschen frei.
  /// </summary>
  public const string PlatzhalterInstanz = "__NEW__";

  public Deinstallation(DeinstallationsOptionen optionen, DeinstallationsAktionen aktionen)
  {
    Optionen = optionen ?? throw new ArgumentNullException(nameof(optionen));
    _aktionen = aktionen ?? throw new ArgumentNullException(nameof(aktionen));

    var schritte = new List<DeinstallationsSchritt>
    {
      new(SchrittBeenden, pflicht: true),
      new(SchrittProgramm, pflicht: true),
      new(SchrittVerknuepfungen),
      new(SchrittEintrag),
    };
    // The SQL step exists only when an instance is named, so the null-forgiving use of SqlInstanz
    // in FuehreAusAsync holds.
    if (!string.IsNullOrWhiteSpace(optionen.SqlInstanz))
      schritte.Add(new DeinstallationsSchritt(SchrittSql));
    // The data step is left out entirely when data is kept, so it never shows as skipped.
    if (!optionen.DatenBehalten)
      schritte.Add(new DeinstallationsSchritt(SchrittDaten));
    schritte.Add(new DeinstallationsSchritt(SchrittInstaller));
    schritte.Add(new DeinstallationsSchritt(SchrittRegistry));
    Schritte = schritte;
  }

  public DeinstallationsOptionen Optionen { get; }

  /// <summary>Die Schritte in ihrer Reihenfolge — die Wahl steht, bevor geloescht wird.</summary>
  public IReadOnlyList<DeinstallationsSchritt> Schritte { get; }

  /// <summary>Das Ergebnis des Laufs.</summary>
  public DeinstallationsGesamt Gesamt { get; private set; }

  /// <summary>Ob ein Schritt erst beim Neustart abgeschlossen wird.</summary>
  public bool NeustartNoetig { get; private set; }

  /// <summary>
  /// Ob der Schritt Programm begonnen hat — ab da ist der Vorgang nicht mehr ruecknehmbar und
  /// wird nicht mehr abgebrochen.
  /// </summary>
  public bool Unumkehrbar { get; private set; }

  /// <summary>
  /// Wird ausgeloest, sobald der Vorgang unumkehrbar wird — unmittelbar <i>bevor</i> das Programm
  /// geloescht wird.
  /// </summary>
  public event Action? UnumkehrbarGeworden;

  /// <summary>Wie weit der Lauf ist — die Verlaufsanzeige haengt daran.</summary>
  public double Prozent =>
    Schritte.Count == 0
      ? 100
      : 100.0 * Schritte.Count(s => s.Status is EinrichtungsSchrittStatus.Erfolg
          or EinrichtungsSchrittStatus.Fehler
          or EinrichtungsSchrittStatus.Uebersprungen) / Schritte.Count;

  public DeinstallationsSchritt? Schritt(string schluessel) =>
    Schritte.FirstOrDefault(s => s.Schluessel == schluessel);

  /// <summary>Fuehrt die Schritte der Reihe nach aus.</summary>
  /// <remarks>
  /// <b>Ab dem Schritt Programm ist der Vorgang unumkehrbar.</b> Abgebrochen wird nur davor —
  /// danach laufen die Schritte ohne Abbruch zu Ende. Scheitert ein Pflichtschritt, endet der Lauf.
  /// </remarks>
  public async Task<DeinstallationsGesamt> AusfuehrenAsync(CancellationToken ct)
  {
    Gesamt = DeinstallationsGesamt.Offen;

    // Die Vorbereitung zuerst, falls der Aufrufer eine hat. Scheitert sie, laeuft die
    // Deinstallation trotzdem weiter.
    if (_aktionen.VorherAbwarten is { } vorher)
    {
      try
      {
        // WaitAsync stops the wait when ct fires but does not stop the preparation task itself.
        await vorher().WaitAsync(ct).ConfigureAwait(true);
      }
      catch (OperationCanceledException)
      {
        // Cancellation is passed on to the caller, while every other failure of the preparation is
        // only logged.
        throw;
      }
      catch (Exception ex)
      {
        InstallerLogService.Warn($"[Deinstallation] Vorbereitung: {ex.Message}");
      }
    }

    foreach (var schritt in Schritte)
    {
      // Unmittelbar vor dem Schritt Programm: letzte Gelegenheit zum Abbruch, dann ist der
      // Vorgang unumkehrbar.
      if (schritt.Schluessel == SchrittProgramm && !Unumkehrbar)
      {
        // This is the last point where cancelling is honoured; after Unumkehrbar is set, the token
        // is only checked while the flag is still false.
        ct.ThrowIfCancellationRequested();
        Unumkehrbar = true;
        // Handlers run synchronously on the calling context, before the program step starts, so
        // they can still act while the program files exist.
        UnumkehrbarGeworden?.Invoke(); // <i>bevor</i> das Programm weg ist
      }

      if (!Unumkehrbar)
        ct.ThrowIfCancellationRequested();

      // Once the removal has begun, the step gets CancellationToken.None, so a late cancel can no
      // longer leave the program half deleted.
      var ctSchritt = Unumkehrbar ? CancellationToken.None : ct;
      schritt.Status = EinrichtungsSchrittStatus.Laeuft;
      DeinstallationsAusgang ausgang;
      try
      {
        ausgang = await FuehreAusAsync(schritt, ctSchritt).ConfigureAwait(true);
      }
      catch (OperationCanceledException) when (!Unumkehrbar)
      {
        // Resetting to pending keeps a cancelled step from counting toward Prozent or showing as
        // failed.
        schritt.Status = EinrichtungsSchrittStatus.Ausstehend; // der Abbruch ist kein Scheitern
        schritt.Detail = "";
        throw;
      }
      catch (Exception ex)
      {
        ausgang = DeinstallationsAusgang.Fehler(ex.Message);
      }

      schritt.Detail = "";
      schritt.Meldung = ausgang.Meldung;
      schritt.BeimNeustart = ausgang.BeimNeustart;
      // A restart is counted only for steps that succeeded; a failed step asking for a restart
      // does not set the flag.
      NeustartNoetig |= ausgang is { Ok: true, BeimNeustart: true };
      schritt.Status = !ausgang.Ok
        ? EinrichtungsSchrittStatus.Fehler
        : ausgang.Uebersprungen
          ? EinrichtungsSchrittStatus.Uebersprungen
          : EinrichtungsSchrittStatus.Erfolg;
      InstallerLogService.Info($"[Deinstallation] {schritt}");

      // Ein Pflichtschritt scheitert hart. Der Rest laeuft weiter.
      if (!ausgang.Ok && schritt.Pflicht)
      {
        Gesamt = DeinstallationsGesamt.Gescheitert;
        return Gesamt;
      }
    }

    // Reached only when no mandatory step failed; any optional failure turns the result into
    // Teilweise.
    Gesamt = Schritte.Any(s => s.Status == EinrichtungsSchrittStatus.Fehler)
      ? DeinstallationsGesamt.Teilweise
      : DeinstallationsGesamt.Erfolg;
    return Gesamt;
  }

  private readonly DeinstallationsAktionen _aktionen;

  private Task<DeinstallationsAusgang> FuehreAusAsync(
      DeinstallationsSchritt schritt, CancellationToken ct)
  {
    switch (schritt.Schluessel)
    {
      case SchrittBeenden: return _aktionen.AppBeendenAsync(ct);
      // Blocking work runs on the thread pool, while the awaits in the loop resume on the caller's
      // context through ConfigureAwait(true).
      case SchrittProgramm: return Task.Run(() => _aktionen.ProgrammLoeschenAsync(ct));
      case SchrittVerknuepfungen: return Task.Run(_aktionen.VerknuepfungenLoeschen);
      case SchrittEintrag: return Task.Run(_aktionen.EintragLoeschen);
      case SchrittSql:
        return _aktionen.SqlServerLoeschenAsync(Optionen.SqlInstanz!,
            new Progress<string>(z => schritt.Detail = z ?? ""), ct);
      case SchrittDaten: return Task.Run(() => _aktionen.DatenLoeschenAsync(ct));
      case SchrittInstaller: return Task.Run(() => _aktionen.InstallerLoeschenAsync(ct));
      case SchrittRegistry:
        // Ob der Installer weg ist (oder gar nicht zur Wahl stand) — davon haengt ab, was die
        // Registry-Aufraeumung mit entfernt.
        var installerGeht = Schritt(SchrittInstaller) is null or { Status:
            EinrichtungsSchrittStatus.Erfolg or EinrichtungsSchrittStatus.Uebersprungen };
        return Task.Run(() => _aktionen.RegistryAufraeumen(installerGeht));
      default:
        return Task.FromResult(DeinstallationsAusgang.Fehler("unbekannter Schritt " + schritt.Schluessel));
    }
  }

  /// <summary>Ob der Start mit <b>--deinstallieren</b> erfolgte — ohne Beachtung der Gross-/Kleinschreibung.</summary>
  public static bool StartArgumentGesetzt(IEnumerable<string> argumente) =>
    argumente?.Any(a => string.Equals(a?.Trim(), StartArgument,
      StringComparison.OrdinalIgnoreCase)) == true;

  public const string StartArgument = "--deinstallieren";

  /// <summary>
  /// Ob eine SQL-Server-Instanz von der Deinstallation geloescht werden darf.
  /// </summary>
  /// <remarks>
  /// Geloescht wird nur eine benannte Instanz, die <b>auf diesem Rechner</b> liegt und laut
  /// <paramref name="lokalInstalliert"/> hier installiert ist — nie der Platzhalter, nie die
  /// Standardinstanz und nie ein Name mit Pfad- oder Trennzeichen.
  /// </remarks>
  public static bool SqlInstanzEntfernbar(string? server, string? instanz, bool istLokal,
      string? rechnername, Func<string, bool> lokalInstalliert)
  {
    if (string.IsNullOrWhiteSpace(instanz))
      return false;
    var name = instanz.Trim();
    if (string.Equals(name, PlatzhalterInstanz, StringComparison.OrdinalIgnoreCase))
      return false; // erst per Lauf aufzuloesen, nicht belegt
    // Die Standardinstanz wird nie geloescht.
    if (string.Equals(name, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
      return false;
    // Ein Name mit Pfad- oder Trennzeichen ist kein gueltiger Instanzname.
    if (name.IndexOfAny(new[] { '\\', '/', ' ', '"', ';', '=' }) >= 0)
      return false;
    if (!istLokal)
      return false; // eine entfernte Instanz liegt nicht auf diesem Rechner, hier kann nichts geloescht werden
    // A null server counts as an empty name, which matches no local alias and no machine name.
    var srv = (server ?? "").Trim();
    var lokal = srv is "." or "(local)" or "localhost"
        || (!string.IsNullOrWhiteSpace(rechnername)
            && string.Equals(srv, rechnername.Trim(), StringComparison.OrdinalIgnoreCase));
    if (!lokal)
      return false; // ein Name, den dieser Rechner nicht ist, liegt nicht auf ihm
    try
    {
      return lokalInstalliert(name);
    }
    catch
    {
      // An exception from the inventory check counts as not installed.
      return false; // ohne geprueften Bestand wird nichts geloescht
    }
  }
}
