using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Services;

/// <summary>Wie eine Rückmeldung, ein Punkt oder ein Dialog aussieht.</summary>
public enum AnzeigeArt { Info, Ok, Erfolg, Warnung, Fehler, Neutral, Primaer }

public enum EinrichtungsSchrittStatus { Ausstehend, Laeuft, Fertig, Fehler, Uebersprungen }

/// <summary>Der Ausgang einer ganzen Deinstallation.</summary>
public enum DeinstallationsGesamt { Offen, Erfolg, MitHinweisen, Gescheitert }

public enum FehlerArt
{
    Unbekannt, Abgebrochen, AndereInstallation, DateiGesperrt, DienstStartetNicht, DownloadUnvollstaendig,
    InstanzBelegt, KeinInternet, NeustartAusstehend, ZuWenigSpeicher
}

public enum GuardFeedLage { NichtGeprueft, Bereit, FehltNoch, Abgelehnt, Offline, NichtErreichbar }
public enum RecoveryFeedLage { NichtGeprueft, Bereit, FehltNoch, Abgelehnt, Offline }
public enum GuardPhase { Laden, Pruefen, Installieren }
public enum RecoveryPhase { Laden, Pruefen, Entpacken }

/// <summary>Stand der App im Verwaltungsreiter.</summary>
public enum AppStand { NichtInstalliert, Laedt, FeedFehlt, Aktuell, UpdateVerfuegbar }
/// <summary>Stand des Installers selbst im Verwaltungsreiter.</summary>
public enum InstallerStand { Unbekannt, Aktuell, NeuAufWebsite, Selbstupdate }
public enum InstallerAblageEntscheidung { LaufendenPfadNutzen, StabilenPfadNutzen, Kopieren }
/// <summary>Woher die erwartete Prüfsumme eines App-Updates stammt.</summary>
public enum PruefsummenQuelle { Keine, Feed, Argument }
/// <summary>Was eingerichtet wird: alles (SQL Server, Datenbank, App) oder nur das Programm (Arbeitsplatz).</summary>
public enum EinrichtungsUmfang { Komplett, NurProgramm }

/// <summary>Die Punkte der System-Vorprüfung.</summary>
public enum PruefArt { Speicherplatz, Arbeitsspeicher, Neustart, Server, Laufend, Benutzer }
public enum PruefStufe { Ok, Hinweis, Blocker }
public enum PruefAktion { Keine }

/// <summary>Die Dialogarten und -ergebnisse des <c>InstallerDialog</c>.</summary>
public enum DialogArt { Info, Frage, Warnung, Fehler, Gefahr }
public enum DialogErgebnis { Abgebrochen, Primaer, Sekundaer }

/// <summary>Ein Schritt der Einrichtung (oder Deinstallation) mit Status und Detailtext in der gewählten Sprache.</summary>
public class EinrichtungsSchritt : INotifyPropertyChanged
{
    private EinrichtungsSchrittStatus _status;
    private string _detail = "";
    private double _fortschritt = -1;
    private bool _kopierphase;
    private TransferStand? _transfer;

    public EinrichtungsSchritt(string schluessel, string titel)
    {
        Schluessel = schluessel;
        Titel = titel;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Schluessel { get; }
    public string Titel { get; }

    public EinrichtungsSchrittStatus Status
    {
        get => _status;
        set
        {
            if (_status == value) return;
            _status = value;
            if (value != EinrichtungsSchrittStatus.Laeuft) { Fortschritt = -1; Kopierphase = false; Transfer = null; }
            Melde();
            Melde(nameof(Laeuft));
        }
    }

    public bool Laeuft => _status == EinrichtungsSchrittStatus.Laeuft;

    /// <summary>Der Text unter dem Schritt. Von Hand gesetzt, gilt er ohne Schlüssel.</summary>
    public string Detail
    {
        get => _detail;
        set
        {
            DetailSchluessel = null;
            DetailWerte = [];
            Setze(ref _detail, value ?? "");
        }
    }

    /// <summary>Der Textschlüssel des Details, wenn es aus einem Schlüssel kommt (für den Sprachwechsel).</summary>
    public string? DetailSchluessel { get; private set; }
    public object[] DetailWerte { get; private set; } = [];

    public void DetailAus(string schluessel, params object[] werte)
    {
        var text = InstallerSprache.Instanz.F(schluessel, werte);
        Setze(ref _detail, text, nameof(Detail));
        DetailSchluessel = schluessel;
        DetailWerte = werte;
    }

    /// <summary>Prozent (0–100) oder -1, solange keiner bekannt ist.</summary>
    public double Fortschritt { get => _fortschritt; set => Setze(ref _fortschritt, value); }
    public bool Kopierphase { get => _kopierphase; set => Setze(ref _kopierphase, value); }
    public TransferStand? Transfer { get => _transfer; set => Setze(ref _transfer, value); }

    /// <summary>Der Detailtext folgt der neu gewählten Sprache.</summary>
    public void SpracheNachziehen()
    {
        if (DetailSchluessel is { } s)
            Setze(ref _detail, InstallerSprache.Instanz.F(s, DetailWerte), nameof(Detail));
        Melde(nameof(Titel));
    }

    protected void Setze<T>(ref T feld, T wert, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(feld, wert)) return;
        feld = wert;
        Melde(name);
    }

    protected void Melde([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Stand eines Downloads: geladen/gesamt in Byte, Tempo und geschätzte Restzeit.</summary>
public sealed record TransferStand(long Geladen, long Gesamt, double BytesProSekunde = 0, TimeSpan? Restzeit = null);

/// <summary>Eine strukturierte Fortschrittsmeldung: Textschlüssel, Werte und Prozent.</summary>
public sealed record SchrittMeldung(string Schluessel, object?[] Werte, double Prozent, bool Kopierphase = false)
{
    public static SchrittMeldung Satz(string schluessel, double prozent, params object?[] werte) => new(schluessel, werte, prozent);

    /// <summary>Eine Meldung der Kopierphase (das Einspielen der Dateien).</summary>
    public static SchrittMeldung Einspielen(string schluessel, double prozent) => new(schluessel, [], prozent, true);
}

/// <summary>Rückmeldung innerhalb eines laufenden Schritts.</summary>
public interface ISchrittRueckmeldung
{
    void Transfer(TransferStand stand);
    /// <summary>Der Schritt braucht das Netz nicht mehr (der Vorab-Download darf beginnen).</summary>
    void NetzFrei();
}

/// <summary>Nimmt strukturierte Meldungen eines Schritts an.</summary>
public interface ISchrittFortschritt
{
    void Melden(SchrittMeldung meldung);
}

/// <summary>Die Arbeit der einzelnen Einrichtungsschritte; das Fenster setzt sie ein.</summary>
public sealed class EinrichtungsAktionen
{
    public required Func<CancellationToken, Task<SqlSuchErgebnis>> SqlSuchenAsync { get; init; }
    public required Func<IProgress<(string, double)>, CancellationToken, Task<SqlInstallErgebnis>> SqlInstallierenAsync { get; init; }
    public required Func<string, CancellationToken, Task<(bool Ok, bool Vorhanden, string Meldung)>> DatenbankAnlegenAsync { get; init; }
    public required Func<string, CancellationToken, Task<(bool Ok, string Meldung)>> VerbindungSpeichernUndPruefenAsync { get; init; }
    public required Func<IProgress<(string, double)>, CancellationToken, Task<(bool Ok, bool Neustart, string Meldung)>> LaufzeitSicherstellenAsync { get; init; }
    public required Func<IProgress<(string, double)>, CancellationToken, Task<(bool Ok, string Meldung)>> AppInstallierenAsync { get; init; }
    public required Func<CancellationToken, Task<(bool Ok, string Meldung)>> VerknuepfungenAnlegenAsync { get; init; }
    public Func<IProgress<(string, double)>, CancellationToken, Task<ClaudeSchrittErgebnis>>? ClaudeEinrichtenAsync { get; init; }
}

public sealed record SqlSuchErgebnis(string Meldung, string? GefundeneDataSource, bool DatenbankVorhanden);
public sealed record SqlInstallErgebnis(bool Ok, string Meldung, string? DataSource, bool NeustartNoetig);

/// <summary>Ein laufendes Programm: Prozess-ID und Pfad seiner Programmdatei (soweit lesbar).</summary>
public sealed record LaufendeInstanz(int Pid, string? Pfad);

/// <summary>Wer den Installer ausführt und wer an der Sitzung angemeldet ist.</summary>
public sealed record InstallerBenutzerLage(bool IstSitzungsbenutzer, string ProzessKonto, string? Sitzungsbenutzer, string? SitzungsSid)
{
    public string SitzungsbenutzerAnzeige => string.IsNullOrWhiteSpace(Sitzungsbenutzer) ? "?" : Sitzungsbenutzer;
}

/// <summary>Ausgang eines Deinstallationsschritts.</summary>
public sealed record DeinstallationsAusgang(bool Ok, string Meldung, bool BeimNeustart = false)
{
    /// <summary>Es war nichts zu tun.</summary>
    public bool Uebersprungen { get; init; }

    public static DeinstallationsAusgang Fehler(string meldung) => new(false, meldung);
    public static DeinstallationsAusgang Erledigt(string meldung) => new(true, meldung);
    public static DeinstallationsAusgang Nichts(string meldung) => new(true, meldung) { Uebersprungen = true };
}

public sealed class ClaudeSchrittErgebnis
{
    public bool Ok { get; init; }
    public string Meldung { get; init; } = "";
    public string? Hinweis { get; init; }
    public bool Uebersprungen { get; init; }
}

public sealed record ClaudeAktionsErgebnis(bool Ok, string Meldung);

/// <summary>Was die Einstellungsseite für Claude zeigt: Statuszeile, Vormerkung und welche Knöpfe gelten.</summary>
public sealed record ClaudeAnzeigeZustand(string StatusText, string? WunschText, bool EinrichtenMoeglich,
    bool EntfernenMoeglich, bool ZuruecknehmenMoeglich, bool SteuerungWaehlbar, bool Steuerung);

/// <summary>Die Befehlszeile des App-Update-Modus (von BribeRio.exe übergeben).</summary>
public sealed record AppUpdateArguments(int Pid, string TargetDir, string ZipPath, string? Sha256, string? RelaunchPath);

public sealed record AppUpdateApplyErgebnis(bool Ok, string Meldung, bool NeuGestartet, string? Hinweis = null);

/// <summary>Angaben zum Betriebssystem für die Vorprüfung.</summary>
public sealed record SystemAngaben(string Name, Version Fassung, bool Ist64Bit);
public sealed record LaufwerkFrei(string Laufwerk, long? FreiBytes);
public sealed record ServerProbe(string Name, string Adresse);
public sealed record ServerErreichbarkeit(string Name, string Adresse, bool Erreichbar);

public interface IGuardSystem
{
    IReadOnlyList<LaufendeInstanz> Laufende();
    void VerknuepfungAnlegen(string lnkPfad, string zielExe);
    bool Starte(string exe, InstallerBenutzerLage lage);
    void KontextmenueEintragen(string exe, string text);
    void KontextmenueAustragen();
    bool KontextmenueDa();
}

public interface IRecoverySystem
{
    IReadOnlyList<LaufendeInstanz> Laufende();
    void VerknuepfungAnlegen(string lnkPfad, string zielExe);
    bool Starte(string exe, InstallerBenutzerLage lage);
}

public interface ISchnittstelleSystem
{
    bool DienstVorhanden();
    bool DienstLaeuft();
    bool DienstAnhalten(TimeSpan frist);
    void DienstLoeschen();
    void FirewallregelLoeschen();
    int EigeneZertifikateEntfernen();
    void Starte(string programm, string argumente);
}
