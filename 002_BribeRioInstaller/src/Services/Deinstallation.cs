using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Installer.Services;

/// <summary>
/// Ein Schritt der Deinstallation — Beobachtungswert der Oberfläche.
/// </summary>
public sealed class DeinstallationsSchritt : System.ComponentModel.INotifyPropertyChanged
{
    public DeinstallationsSchritt(string schluessel, bool pflicht)
    {
        Schluessel = schluessel;
        Pflicht    = pflicht;
    }

    public string Schluessel { get; }
    public bool   Pflicht    { get; }

    private EinrichtungsSchrittStatus _status;
    public EinrichtungsSchrittStatus Status
    {
        get => _status;
        // Each setter raises PropertyChanged only when the value actually changes.
        set { if (_status != value) { _status = value; Melde(nameof(Status)); } }
    }

    private string _meldung = "";
    public string Meldung
    {
        get => _meldung;
        // A null message is stored as an empty string, so ToString and the log never see null.
        set { if (_meldung != value) { _meldung = value ?? ""; Melde(nameof(Meldung)); } }
    }

    private string _detail = "";
    public string Detail
    {
        get => _detail;
        set { if (_detail != value) { _detail = value ?? ""; Melde(nameof(Detail)); } }
    }

    private bool _beimNeustart;
    public bool BeimNeustart
    {
        get => _beimNeustart;
        set { if (_beimNeustart != value) { _beimNeustart = value; Melde(nameof(BeimNeustart)); } }
    }

    public override string ToString()
        => string.IsNullOrWhiteSpace(Meldung)
            ? $"{Schluessel}: {Status}"
            : $"{Schluessel}: {Status} — {Meldung}";

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    private void Melde(string name)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

/// <summary>
/// Kommt BribeRio.Installer.exe mit --deinstallieren, räumt er weg statt einzurichten.
///
/// Die Schritte laufen in fester Reihenfolge: die laufende App beenden, das Programm,
/// die Verknüpfungen, der Eintrag, auf Wunsch die eigene Schnittstelle, die SQL-Instanz
/// und die Daten, danach der Installer und zuletzt die Registry.
/// Ab dem Programmschritt ist der Lauf unumkehrbar und wird nicht mehr abgebrochen.
/// </summary>
public sealed class Deinstallation
{
    public const string StartArgument    = "--deinstallieren";
    public const string SchrittBeenden        = "beenden";
    public const string SchrittProgramm       = "programm";
    public const string SchrittVerknuepfungen = "verknuepfungen";
    public const string SchrittEintrag        = "eintrag";
    /// <summary>Der Schritteintrag zum Abbau der eigenen Schnittstelle.</summary>
    public const string SchrittSchnittstelle = "schnittstelle";
    public const string SchrittSql            = "sql";
    public const string SchrittDaten          = "daten";
    public const string SchrittInstaller      = "installer";
    public const string SchrittRegistry       = "registry";
    public const string PlatzhalterInstanz    = "__NEW__";

    /// <summary>Aktionen der Hilfsprogramme in einer Hand.</summary>
    private readonly DeinstallationsAktionen _aktionen;

    public Deinstallation(DeinstallationsOptionen optionen, DeinstallationsAktionen aktionen)
    {
        Optionen = optionen ?? throw new ArgumentNullException(nameof(optionen));
        _aktionen = aktionen ?? throw new ArgumentNullException(nameof(aktionen));
        // List order is run order. Optional steps sit between eintrag and installer, so a run has
        // 6 to 9 steps.
        var liste = new List<DeinstallationsSchritt>
        {
                      new(SchrittBeenden,        pflicht: true),
            new(SchrittProgramm,       pflicht: true),
            new(SchrittVerknuepfungen, pflicht: false),
            new(SchrittEintrag,        pflicht: false),
        };
        if (optionen.SchnittstelleEntfernen)
            liste.Add(new DeinstallationsSchritt(SchrittSchnittstelle, pflicht: false));
        if (!string.IsNullOrWhiteSpace(optionen.SqlInstanz))
            liste.Add(new DeinstallationsSchritt(SchrittSql, pflicht: false));
        if (!optionen.DatenBehalten)
            liste.Add(new DeinstallationsSchritt(SchrittDaten, pflicht: false));
        liste.Add(new DeinstallationsSchritt(SchrittInstaller, pflicht: false));
        liste.Add(new DeinstallationsSchritt(SchrittRegistry,  pflicht: false));

        Schritte = liste;
    }

    public DeinstallationsOptionen Optionen { get; }

    public IReadOnlyList<DeinstallationsSchritt> Schritte { get; }

    public DeinstallationsGesamt Gesamt { get; private set; }
    public bool NeustartNoetig { get; private set; }

    /// <summary>Ab hier darf Abbrechen nichts mehr tun.</summary>
    public bool Unumkehrbar { get; private set; }

    /// <summary>Einmal pro Lauf, wenn das Löschen des Programms beginnt.</summary>
    public event Action UnumkehrbarGeworden;

    /// <summary>0…100 über alle Schritte — wie EinrichtungsPlan.Prozent.</summary>
    public double Prozent => Schritte.Count == 0
        ? 100
        : 100.0 * Schritte.Count(s => s.Status is EinrichtungsSchrittStatus.Fertig
                                            or EinrichtungsSchrittStatus.Uebersprungen
                                            or EinrichtungsSchrittStatus.Fehler)
          / Schritte.Count;

    public DeinstallationsSchritt Schritt(string schluessel)
        => Schritte.FirstOrDefault(s => s.Schluessel == schluessel);

    // --- Lauf ----------------------------------------------------------------

    public async Task<DeinstallationsGesamt> AusfuehrenAsync(CancellationToken ct)
    {
        // If the run is cancelled before the point of no return, the exception leaves Gesamt at
        // Offen.
        Gesamt = DeinstallationsGesamt.Offen;

        // Die Vorbereitung wird abgewartet; ein Fehler dort hält den Lauf nicht auf,
        // ein Abbruch schon.
        if (_aktionen.VorherAbwarten is { } vorherAbwarten)
        {
            // WaitAsync stops only the waiting on cancel, not the preparation task itself.
            // ConfigureAwait(true) keeps the later status updates on the caller's context.
            try { await vorherAbwarten().WaitAsync(ct).ConfigureAwait(true); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { InstallerLogService.Warn($"[Deinstallation] Vorbereitung: {ex.Message}"); }
        }

        foreach (var schritt in Schritte)
        {
            // Der Programmschritt ist der erste, bei dem Daten verschwinden koennen. Das
            // Ereignis kommt hier mit dem ersten Schritt dieses Namens, einmal.
            if (schritt.Schluessel == SchrittProgramm && !Unumkehrbar)
            {
                ct.ThrowIfCancellationRequested();
                Unumkehrbar = true;
                UnumkehrbarGeworden?.Invoke();
            }

            if (!Unumkehrbar)
                ct.ThrowIfCancellationRequested();

            // Ab dem unumkehrbaren Punkt läuft jeder Schritt bis zum Ende.
            var schrittCt = Unumkehrbar ? CancellationToken.None : ct;

            schritt.Status = EinrichtungsSchrittStatus.Laeuft;
            DeinstallationsAusgang ausgang;
            try
            {
                ausgang = await FuehreAusAsync(schritt, schrittCt).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (!Unumkehrbar)
            {
                // Resetting to Ausstehend keeps the step out of Prozent, which counts only
                // finished, skipped and failed steps.
                schritt.Status = EinrichtungsSchrittStatus.Ausstehend;
                schritt.Detail = ""; // nicht als zuletzt erreichter Schritt bleiben
                throw;
            }
            catch (Exception ex) { ausgang = DeinstallationsAusgang.Fehler(ex.Message); }

            // The SQL step writes live progress lines into Detail, so Detail is cleared whatever
            // the outcome.
            schritt.Detail = ""; // nicht als zuletzt erreichter Schritt bleiben

            schritt.Meldung = ausgang.Meldung;
            schritt.BeimNeustart = ausgang.BeimNeustart;
            // A restart counts only for steps that succeeded, even if a failed step also asked for
            // one.
            NeustartNoetig |= ausgang.Ok && ausgang.BeimNeustart;
            schritt.Status = !ausgang.Ok   ? EinrichtungsSchrittStatus.Fehler
                           : ausgang.Uebersprungen ? EinrichtungsSchrittStatus.Uebersprungen
                           : EinrichtungsSchrittStatus.Fertig;

            InstallerLogService.Info($"[Deinstallation] {schritt}");

            // Only the Pflicht steps (beenden, programm) end the run early. A failure in any other
            // step lets the rest continue, and the run ends as MitHinweisen.
            if (!ausgang.Ok && schritt.Pflicht)
            {
                Gesamt = DeinstallationsGesamt.Gescheitert;
                return Gesamt;
            }
        }

        Gesamt = Schritte.Any(s => s.Status == EinrichtungsSchrittStatus.Fehler)
            ? DeinstallationsGesamt.MitHinweisen
            : DeinstallationsGesamt.Erfolg;
        return Gesamt;
    }

    private Task<DeinstallationsAusgang> FuehreAusAsync(DeinstallationsSchritt schritt, CancellationToken ct)
        => schritt.Schluessel switch
        {
            // 1. Die laufende App
            SchrittBeenden        => _aktionen.AppBeendenAsync(ct),
            // 2. Das Programm
            SchrittProgramm       => Task.Run(() => _aktionen.ProgrammLoeschenAsync(ct), CancellationToken.None),
            // 3. Die eigenen Einstiege, nie vor dem Programm
            SchrittVerknuepfungen => Task.Run(_aktionen.VerknuepfungenLoeschen, CancellationToken.None),
            SchrittEintrag        => Task.Run(_aktionen.EintragLoeschen, CancellationToken.None),
            // Der Abbau der eigenen Schnittstelle, vor der SQL-Instanz.
            SchrittSchnittstelle  => Task.Run(() => _aktionen.SchnittstelleAbbauenAsync(ct), CancellationToken.None),
            // 4. Die SQL-Instanz des Programms, mit Fortschritt im Detail des Schritts.
            SchrittSql            => _aktionen.SqlServerLoeschenAsync(
                Optionen.SqlInstanz,
                new Progress<string>(z => schritt.Detail = z ?? ""),
                ct),
            // 5. Die Daten, im Hintergrund und abbrechbar.
            SchrittDaten          => Task.Run(() => _aktionen.DatenLoeschenAsync(ct), CancellationToken.None),
            // 6. Der Installer selbst.
            SchrittInstaller      => Task.Run(() => _aktionen.InstallerLoeschenAsync(ct), CancellationToken.None),
            // 7. Die Registry nach dem Installer.
            SchrittRegistry       => Task.Run(() =>
            {
                // The registry step always comes after the installer step in the list, so this
                // status is already final here. A failed installer step passes false.
                var installerGeht = Schritt(SchrittInstaller) is null or { Status: EinrichtungsSchrittStatus.Fertig or EinrichtungsSchrittStatus.Uebersprungen };
                return _aktionen.RegistryAufraeumen(installerGeht);
            }, CancellationToken.None),
            _                     => Task.FromResult(DeinstallationsAusgang.Fehler(
                                        $"unbekannter Schritt {schritt.Schluessel}")),
        };

    // --- Reine Regeln --------------------------------------------------------

    /// <summary>Wann der Installer im Deinstallationsmodus läuft.</summary>
    public static bool StartArgumentGesetzt(IEnumerable<string>? argumente)
    {
        // A null list or null entries never match. Surrounding spaces and case are ignored, so "
        // --DEINSTALLIEREN " counts.
        if (argumente is null) return false;
        return argumente.Any(a => string.Equals(a?.Trim(), StartArgument,
                                                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Die Datenquelle <c>SERVER\INSTANZ</c> der gespeicherten (lokalen) Verbindung, sofern ihre Instanz
    /// nach <see cref="SqlInstanzEntfernbar"/> zur Wahl steht; sonst null.</summary>
    public static string? EntfernbareSqlInstanz(string? datenquelle, string? rechnername, Func<string, bool> lokalInstalliert)
    {
        var teile = (datenquelle ?? "").Split('\\', 2);
        return teile.Length == 2 && SqlInstanzEntfernbar(teile[0], teile[1], true, rechnername, lokalInstalliert)
            ? datenquelle!.Trim() : null;
    }

    /// <summary>Eine Instanz steht nur an, die der Installer selbst angelegt haben könnte
    /// <b>und</b> hier installiert ist.</summary>
    public static bool SqlInstanzEntfernbar(string? server, string? instanz, bool istLokal,
                                             string? rechnername, Func<string, bool> lokalInstalliert)
    {
        // The name is trimmed before every comparison, and an empty or blank name is never
        // removable.
        if (string.IsNullOrWhiteSpace(instanz)) return false;

        var dieseInstanz = instanz.Trim();
        // The placeholder name is never offered for removal.
        if (string.Equals(dieseInstanz, PlatzhalterInstanz, StringComparison.OrdinalIgnoreCase))
            return false;
        // Die Standardinstanz steht nie zur Wahl — sie als «Entfernen» anzubieten wäre
        // die einzige Instanz rausreißen, die andere Programme ganz genauso nutzen.
        if (string.Equals(dieseInstanz, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
            return false;
        // Nur ein schlichter Instanzname darf zur Löschung kommen.
        if (dieseInstanz.IndexOfAny(new[] { '\\', '/', ' ', '"', ';', '=' }) >= 0)
            return false;
        // Über das Netz eingetragen, gehört sie einem anderen Programm — diese
        // Deinstallation entfernt nur, was auf diesem Rechner liegt.
        if (!istLokal) return false;

        // The server value is compared as a whole, case-insensitively against the machine name.
        // For example, "localhost" or "." count as local.
        var diesLokal = (server ?? "").Trim() is "." or "(local)" or "localhost"
                        || (!string.IsNullOrWhiteSpace(rechnername)
                            && string.Equals((server ?? "").Trim(), rechnername.Trim(),
                                              StringComparison.OrdinalIgnoreCase));
        if (!diesLokal) return false;

        // Scheitert die Prüfung, gilt die Instanz als nicht installiert.
        try
        {
            // Any exception from the check, including one from a null delegate, yields false.
            return lokalInstalliert.Invoke(dieseInstanz);
        }
        catch
        {
            return false;
        }
    }
}
