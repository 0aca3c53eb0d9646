namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Was der KI-Mailbot in einem Schritt tut — eine Liste, eine Suche oder ganz
/// eine Mail lesen.
/// </summary>
public sealed record EmailSchritt
{
    /// <summary>Listet Mails auf.</summary>
    public const string ArtListe = "liste";

    /// <summary>Sucht im Bestand.</summary>
    public const string ArtSuche = "suche";

    /// <summary>Holt eine ganze Mail.</summary>
    public const string ArtLesen = "lesen";

    /// <summary>
    /// Höchstens so viele Zeilen gehen an die KI.
    /// </summary>
    public const int HoechstZeilen = 200;

    /// <summary>
    /// Höchstens so viele Zeichen hat ein mit <see cref="Kurz" /> begrenzter Text.
    /// </summary>
    public const int HoechstZeichen = 300;

    private readonly string _art = "";
    private readonly string? _tag;
    private readonly string? _suche;
    private readonly int? _tage;
    private readonly bool _nurUngelesene;
    private readonly int _gesamt;
    /// <summary>
    /// Mails starts as an empty list, so a step that sets no rows, such as lesen, reads as empty
    /// rather than null.
    /// </summary>
    private readonly IReadOnlyList<EmailSchrittZeile> _mails = Array.Empty<EmailSchrittZeile>();
    private readonly int? _mailId;
    private readonly string? _betreff;
    private readonly string? _von;
    private readonly string? _datum;
    private readonly int? _postfach;
    private readonly int _anhaenge;
    private readonly bool _gekuerzt;

    /// <summary><c>liste</c>, <c>suche</c> oder <c>lesen</c> — die Art des Aufrufs.</summary>
    public string Art
    {
        get => _art;
        init => _art = value;
    }

    /// <summary>Der Tag der Liste.</summary>
    public string? Tag
    {
        get => _tag;
        init => _tag = value;
    }

    /// <summary>Der Suchbegriff.</summary>
    public string? Suche
    {
        get => _suche;
        init => _suche = value;
    }

    /// <summary>Nur aus den letzten so vielen Tagen.</summary>
    public int? Tage
    {
        get => _tage;
        init => _tage = value;
    }

    /// <summary>Nur ungelesene.</summary>
    public bool NurUngelesene
    {
        get => _nurUngelesene;
        init => _nurUngelesene = value;
    }

    /// <summary>Der gesamte Treffer.</summary>
    public int Gesamt
    {
        get => _gesamt;
        init => _gesamt = value;
    }

    /// <summary>Die Zeilen, höchstens <see cref="HoechstZeilen" />.</summary>
    public IReadOnlyList<EmailSchrittZeile> Mails
    {
        get => _mails;
        init => _mails = value;
    }

    /// <summary>Die Id der gelesenen Mail.</summary>
    public int? MailId
    {
        get => _mailId;
        init => _mailId = value;
    }

    /// <summary>Der Betreff.</summary>
    public string? Betreff
    {
        get => _betreff;
        init => _betreff = value;
    }

    /// <summary>Der Absender.</summary>
    public string? Von
    {
        get => _von;
        init => _von = value;
    }

    /// <summary>Das Datum.</summary>
    public string? Datum
    {
        get => _datum;
        init => _datum = value;
    }

    /// <summary>Das Postfach.</summary>
    public int? Postfach
    {
        get => _postfach;
        init => _postfach = value;
    }

    /// <summary>Die Zahl der Anhänge.</summary>
    public int Anhaenge
    {
        get => _anhaenge;
        init => _anhaenge = value;
    }

    /// <summary>Die Mail war zu lang und wurde gekürzt.</summary>
    public bool Gekuerzt
    {
        get => _gekuerzt;
        init => _gekuerzt = value;
    }

    /// <summary>Prüft, ob die Aktion in diese Anwendung gehört.</summary>
    public static bool IstBekannt(string art)
    {
        // The match is exact and case-sensitive, so "Liste" or " liste" is unknown. A null
        // argument gives false.
        return art is ArtListe or ArtSuche or ArtLesen;
    }

    /// <summary>
    /// Begrenzt einen Text auf <see cref="HoechstZeichen" />. Der <c>…</c> zeigt, dass
    /// etwas fehlt.
    /// </summary>
    public static string? Kurz(string? text)
    {
        // Null, empty and whitespace-only input all give null rather than an empty string.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Leading and trailing whitespace is trimmed before measuring, so it never counts toward
        // the limit and is never returned.
        string getrimmt = text.Trim();

        // The cut keeps HoechstZeichen - 2 characters because " …" adds two more, so a shortened
        // text is exactly HoechstZeichen long. For example, a 450-character text becomes its first
        // 298 characters plus " …", which is 300 characters.
        return getrimmt.Length <= HoechstZeichen ? getrimmt : getrimmt[..(HoechstZeichen - 2)] + " …";
    }
}
