/*
 * Records that carry a DATEV transfer through its stages: a request to transfer a batch, the
 * outcome of registering an attempt (an attempt id or a rejection reason), and events logged
 * against that attempt. The Info variant adds a row id and a UTC creation time for reading events
 * back. Event kinds and results are plain strings whose values are defined in
 * DatevUebertragungsWerte.
 */
namespace BribeRio.SharedModels.Buchhaltung.Datev;

public sealed record DatevUebertragungsAuftrag
{
    public Guid AnfrageId { get; init; }
    public int StapelId { get; init; }
    public DatevUebertragungsArt Art { get; init; }
    public string Grund { get; init; }
    public string Datenbestand { get; init; } = "";
    /// <summary>
    /// Defaults to the same text as DatevUebertragungsWerte.UmgebungSandbox, so a request that
    /// omits it targets the sandbox.
    /// </summary>
    public string Umgebung { get; init; } = "sandbox";
    public int BelegbilderAnzahl { get; init; }
    public string BenutzerName { get; init; } = "";
}

public sealed record DatevUebertragungsAnlage(int? VersuchId, string? Ablehnung)
{
    /// <summary>
    /// True only for the shape Angelegt builds: (5, null) gives true, while (5, "x") or (null,
    /// null), both possible through the positional constructor, give false.
    /// </summary>
    public bool IstAngelegt => VersuchId is not null && Ablehnung is null;

    public static DatevUebertragungsAnlage Angelegt(int versuchId) => new(versuchId, null);
    public static DatevUebertragungsAnlage Abgelehnt(string grund) => new(null, grund);
}

public sealed record DatevUebertragungsEreignis
{
    public int VersuchId { get; init; }
    public string Art { get; init; } = "";
    public string Ergebnis { get; init; } = "";
    public int? BelegId { get; init; }
    public Guid? DokumentGuid { get; init; }
    public string? JobId { get; init; }
    public string? JobAdresse { get; init; }
    public int? HttpStatus { get; init; }
    public string? FehlerCode { get; init; }
    public string? HilfeAdresse { get; init; }
    public string? Detail { get; init; }
}

public sealed record DatevUebertragungsEreignisInfo
{
    public long Id { get; init; }
    public int VersuchId { get; init; }
    public string Art { get; init; } = "";
    public string Ergebnis { get; init; } = "";
    public int? BelegId { get; init; }
    public Guid? DokumentGuid { get; init; }
    public string? JobId { get; init; }
    public string? JobAdresse { get; init; }
    public int? HttpStatus { get; init; }
    public string? FehlerCode { get; init; }
    public string? HilfeAdresse { get; init; }
    public string? Detail { get; init; }
    public DateTime ErstelltAmUtc { get; init; }
}
