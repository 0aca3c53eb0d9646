namespace BribeRio.SharedModels.Buchhaltung;

/// <summary>Eine Zeile des EÜR-Berichts mit ihren Beträgen und der laufenden USt-Schuld.</summary>
public sealed class EuerEntry
{
    public int BelegNr { get; set; }
    public DateTime Datum { get; set; }
    public string Transaktion { get; set; } = "";
    public string Abweichungsgrund { get; set; } = "";
    public string Gliederung { get; set; } = "";

    public decimal EinNetto { get; set; }
    public decimal EinUst { get; set; }
    public decimal EinGesamt { get; set; }
    public decimal AusNetto { get; set; }
    public decimal AusUst { get; set; }
    public decimal AusGesamt { get; set; }
    public decimal BezahlteVSt { get; set; }

    /// <summary>Die USt-Schuld nach dieser Zeile.</summary>
    public decimal UstSchuld { get; set; }
}
