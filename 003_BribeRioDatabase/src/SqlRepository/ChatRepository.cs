using BribeRio.SharedModels.TeamChat;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Das Ergebnis einer Chat-Leseanfrage: die Nachrichten und ob der Chat
/// in dieser Datenbank eingerichtet ist.
/// </summary>
public sealed class ChatStand
{
    public IReadOnlyList<ChatNachricht> Zeilen { get; init; } =
        Array.Empty<ChatNachricht>();

    /// <summary>
    /// Ob der Chat in dieser Datenbank eingerichtet ist; eine leere Liste
    /// allein heisst nicht, dass es keine Unterhaltung gibt.
    /// </summary>
    public bool Eingerichtet { get; init; }

    /// <summary>
    /// Zeilen stays empty and Eingerichtet false, so callers must check the flag before treating an
    /// empty list as no conversation.
    /// </summary>
    public static ChatStand NichtEingerichtet { get; } = new()
    {
        Eingerichtet = false
    };
}

/// <summary>In dieser Datenbank gibt es den Chat noch nicht.</summary>
public sealed class ChatNichtEingerichtetException : Exception
{
    /// <summary>
    /// innen lets a caller wrap the underlying error.
    /// </summary>
    public ChatNichtEingerichtetException(Exception? innen = null)
        : base("Der Chat ist in dieser Datenbank nicht eingerichtet (Migration 375 fehlt).", innen)
    {
    }
}

/// <summary>Der Chat, solange es ihn in dieser Datenbank nicht gibt.</summary>
public sealed class ChatNichtVerfuegbar : IChatRepository
{
    public static ChatNichtVerfuegbar Instanz { get; } = new ChatNichtVerfuegbar();
    private ChatNichtVerfuegbar() { }

    public Task<ChatStand> UnterhaltungAsync(Guid mit, int hoechstens = 100,
        CancellationToken ct = default) => Task.FromResult(ChatStand.NichtEingerichtet);

    public Task<ChatStand> ZuletztAsync(int hoechstens = 300, CancellationToken ct = default) =>
        Task.FromResult(ChatStand.NichtEingerichtet);

    public Task<ChatStand> UngelesenAsync(int hoechstens = 500, CancellationToken ct = default) =>
        Task.FromResult(ChatStand.NichtEingerichtet);

    public Task<ChatNachricht> SendenAsync(Guid an, string text,
        ChatVerweis? verweis, ChatAnhangDaten? anhang,
        CancellationToken ct = default) => throw new ChatNichtEingerichtetException();

    /// <summary>
    /// Reports 0 messages marked read rather than throwing, unlike sending and deleting.
    /// </summary>
    public Task<int> GelesenAsync(Guid von, CancellationToken ct = default) =>
        Task.FromResult(0);

    /// <summary>
    /// null stands for no attachment data.
    /// </summary>
    public Task<byte[]?> AnhangAsync(long nachrichtId, CancellationToken ct = default) =>
        Task.FromResult<byte[]?>(null);

    public Task<bool> LoeschenAsync(long nachrichtId, CancellationToken ct = default) =>
        throw new ChatNichtEingerichtetException();
}

/// <summary>
/// Eine Nachricht, die die Chat-Regeln schon vor dem Senden abweisen.
/// </summary>
public sealed class ChatNichtSendbarException : Exception
{
    public ChatFehler Fehler { get; }

    public ChatNichtSendbarException(ChatFehler fehler)
        : base($"Nachricht nicht sendbar: {fehler}")
    {
        Fehler = fehler;
    }
}

/// <summary>
/// Ein vorbereiteter, nach den Chat-Regeln geprüfter Chat-Auftrag.
/// </summary>
public sealed record ChatAuftrag(
    Guid An,
    string Text,
    ChatVerweis? Verweis,
    string? AnhangName,
    byte[]? AnhangDaten)
{
    /// <summary>Prueft die Regeln und zieht die Vorbereitung in den Auftrag.</summary>
    public static ChatAuftrag Aus(
        Guid ich,
        Guid an,
        string text,
        ChatVerweis? verweis,
        ChatAnhangDaten? anhang)
    {
        // Checked first, so no rule check runs without a signed-in user.
        if (ich == Guid.Empty)
            throw new InvalidOperationException("Kein angemeldeter Benutzer.");

        // Sending to oneself is refused just like a missing recipient.
        if (an == Guid.Empty || an == ich)
            throw new ArgumentException("Empfänger fehlt oder ist man selbst.", nameof(an));

        // The name is cleaned before Pruefe, so the rules judge the stored name. Size is the byte
        // count; missing data counts as 0.
        string? name = anhang is null ? null : ChatRegeln.DateiName(anhang.Name);
        long groesse = anhang?.Daten?.LongLength ?? 0;
        ChatFehler fehler = ChatRegeln.Pruefe(text, verweis, name, groesse);

        // Any result other than Keiner aborts; the code travels in the exception's Fehler.
        if (fehler is not ChatFehler.Keiner)
            throw new ChatNichtSendbarException(fehler);

        ChatVerweis? sauber = null;
        if (verweis is not null)
        {
            // Passing Pruefe is not enough: the Id must be positive and the module listed in
            // VerweisModule.
            if (verweis.Id <= 0 || !ChatRegeln.VerweisModule.Contains(verweis.Modul))
                throw new ArgumentException(
                    $"Unbekannter Verweis: {verweis.Modul}", nameof(verweis));
            // with makes a copy, so the caller's verweis keeps its original title.
            sauber = verweis with { Titel = ChatRegeln.Titel(verweis.Titel) };
        }

        // The text is checked raw but stored as cleaned by Bereinige; attachment bytes are kept as
        // given.
        return new ChatAuftrag(
            an,
            ChatRegeln.Bereinige(text),
            sauber,
            name,
            anhang?.Daten);
    }
}
