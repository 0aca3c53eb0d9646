namespace BribeRio.SharedModels.Ebay.Vorlagen.Content
{
    /// <summary>Ein Menüeintrag der Vorlage (oben oder unten): Beschriftung und Ziel.</summary>
    public class MenuBottomModel
    {
        public string Text { get; set; } = "";
        public string Link { get; set; } = "";
    }

    /// <summary>Ein Bild der Vorlage.</summary>
    public class ImageItemModel
    {
    }

    /// <summary>Eine Zahlungsart, die die Vorlage anzeigt.</summary>
    public class ZahlungsArtModel
    {
    }
}
