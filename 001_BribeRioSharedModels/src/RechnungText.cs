namespace BribeRio.SharedModels
{
    /// <summary>Ein Textbaustein der Rechnung (Liste RechnungText der Firmeneinstellungen).</summary>
    public class RechnungText
    {
    }
}
