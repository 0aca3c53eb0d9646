namespace BribeRio.SharedModels;

/// <summary>
/// Ein zu durchsuchender Ordner eines Mail-Kontos.
/// </summary>
public sealed record EmailSuchOrdner(int KontoId, string FolderPath);

/// <summary>
/// Revisionskonflikt bei der Synchronisation eines Postfachs.
/// </summary>
public sealed class EmailSyncConflictException : InvalidOperationException
{
    /// <summary>
    /// The message is fixed; no further revision details are carried.
    /// </summary>
    public EmailSyncConflictException() : base("Mailbox sync revision conflict") { }
}
