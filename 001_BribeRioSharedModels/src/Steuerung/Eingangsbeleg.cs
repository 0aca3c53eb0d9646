/*
 * Defines the request records that name an incoming document (Beleg) by integer id. One of them
 * also carries a tool name and optional JSON arguments. A static class holds the tool names,
 * permission strings, numeric limits, an editor timeout and two lookup sets built from those
 * names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BribeRio.SharedModels.Steuerung;

public sealed record EingangsbelegOeffnenAuftrag
{
    public int BelegId { get; init; }
}

public sealed record EingangsbelegWerkzeugAuftrag
{
    public int BelegId { get; init; }

    /// <summary>
    /// Defaults to an empty string, so an unset tool name is never null.
    /// </summary>
    public string Werkzeug { get; init; } = "";

    /// <summary>
    /// Nullable, so a request without arguments keeps null here rather than an empty JSON value.
    /// </summary>
    public JsonElement? Argumente { get; init; }
}

public static class EingangsbelegKi
{
    public const string Lesen = "eingang_lesen";
    public const string Aendern = "eingang_aendern";
    public const string Pruefen = "eingang_pruefen";
    public const string Rueckgaengig = "eingang_rueckgaengig";
    public const string Zeigen = "eingang_zeigen";
    public const string SpeichernVorschlagen = "speichern_vorschlagen";
    public const string DokumentLesen = "dokument_lesen";
    public const string LoeschenVorschlagen = "loeschen_vorschlagen";

    public const string RechtLesen = "Belege.View";
    public const string RechtAendern = "Belege.Edit";

    public const string RechtLoeschen = "Belege.Delete";

    public const int HoechstOperationen = 40;
    public const int HoechstAnlass = 300;

    /// <summary>
    /// Holds all eight tool constants and compares them ordinally, so lookups are case-sensitive
    /// and culture-independent.
    /// </summary>
    public static IReadOnlySet<string> Werkzeuge { get; } = new HashSet<string>(
        new[] { Lesen, Aendern, Pruefen, Rueckgaengig, Zeigen, SpeichernVorschlagen, DokumentLesen, LoeschenVorschlagen },
        StringComparer.Ordinal);

    /// <summary>
    /// Holds three of the tool names, all of which are also in Werkzeuge; it uses the same ordinal
    /// comparison.
    /// </summary>
    public static IReadOnlySet<string> Schreibend { get; } = new HashSet<string>(
        new[] { Aendern, Rueckgaengig, SpeichernVorschlagen },
        StringComparer.Ordinal);

    public static readonly TimeSpan EditorBereitHoechstens = TimeSpan.FromSeconds(40);
}
