/*
 * Holds the outcome of one tool call as an immutable record, plus constants for the launch
 * switches, the minimum server version and the exit codes. The constructor, the init-only
 * properties and Deconstruct all use the same five values in the same order. Anzahl is nullable,
 * so a result need not carry a count.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Befunde;

/// <summary>
/// Der Protokollvertrag des Prüfwerkzeugs: das Ergebnis eines Aufrufs, die Schalter, mit denen
/// es gestartet wird („--befunde“ für den ganzen Stand, „--befund“ für eine einzelne Beanstandung),
/// die vorausgesetzte Serverfassung und die Exitcodes.
/// </summary>
public sealed record Befundkommando
{
    /// <summary>
    /// These fields are set only by the constructor or by an init accessor, and cannot change after
    /// construction.
    /// </summary>
    private readonly bool _ok;
    private readonly string _fehler;
    private readonly string _meldung;
    private readonly string _status;
    private readonly int? _anzahl;

    public Befundkommando(bool Ok, string Fehler, string Meldung, string Status, int? Anzahl)
    {
        _ok = Ok;
        _fehler = Fehler;
        _meldung = Meldung;
        _status = Status;
        _anzahl = Anzahl;
    }

    public bool Ok
    {
        get
        {
            return _ok;
        }
        init
        {
            _ok = value;
        }
    }

    public string Fehler
    {
        get
        {
            return _fehler;
        }
        init
        {
            _fehler = value;
        }
    }

    public string Meldung
    {
        get
        {
            return _meldung;
        }
        init
        {
            _meldung = value;
        }
    }

    public string Status
    {
        get
        {
            return _status;
        }
        init
        {
            _status = value;
        }
    }

    public int? Anzahl
    {
        get
        {
            return _anzahl;
        }
        init
        {
            _anzahl = value;
        }
    }

    /// <summary>
    /// Gives the values in constructor order, so a call can be taken apart as var (ok, fehler,
    /// meldung, status, anzahl) = kommando.
    /// </summary>
    public void Deconstruct(out bool Ok, out string Fehler, out string Meldung, out string Status, out int? Anzahl)
    {
        Ok = this.Ok;
        Fehler = this.Fehler;
        Meldung = this.Meldung;
        Status = this.Status;
        Anzahl = this.Anzahl;
    }

    /// <summary>
    /// The two switches differ only in the trailing e, so a prefix test for SchalterNeuPruefen
    /// would also match SchalterPruefen.
    /// </summary>
    public const string SchalterPruefen = "--befunde";
    public const string SchalterNeuPruefen = "--befund";

    /// <summary>Die Serverfassung, die dieses Protokoll mindestens voraussetzt.</summary>
    public const string AbServerFassung = "0.9.0";

    /// <summary>
    /// Each exit code has its own value, so a caller can tell a tool error from a faulty call by
    /// exit status alone.
    /// </summary>
    public const int ExitOk = 0;
    public const int ExitWerkzeugfehler = 1;
    public const int ExitAufruf = 2;
}
