using Supabase.Postgrest.Attributes;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// cmd_email_received über die Current-View: pro Internet-Message nur die neueste
    /// Zeile (Dubletten aus POP3/IMAP-Doppelspeicherung ausgefiltert). Anzeige- und
    /// Zählpfade lesen über diese View, Update/Add bleiben auf EmailReceivedModel.
    /// </summary>
    [Table("email_received_current")]
    public sealed class EmailReceivedCurrentModel : EmailReceivedModel
    {
    }
}
