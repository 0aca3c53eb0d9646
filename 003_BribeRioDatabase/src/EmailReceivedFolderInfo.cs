namespace BribeRio.SharedModels
{
    /// <summary>Ein Ordner eines E-Mail-Kontos mit Anzahl aller und der ungelesenen Nachrichten.</summary>
    public class EmailReceivedFolderInfo
    {
        public string FolderPath { get; set; } = "";
        public string FolderRole { get; set; } = "";
        public int TotalCount { get; set; }
        public int UnreadCount { get; set; }
    }
}
