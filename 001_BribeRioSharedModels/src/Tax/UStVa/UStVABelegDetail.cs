/*
 * Carries the amounts as decimals and the affected form lines as a list of ints that starts empty.
 * The strings start empty, so a new instance holds no null in them.
 */
namespace BribeRio.SharedModels.Tax.UStVa;

/// <summary>Ein Beleg, der in die Umsatzsteuer-Voranmeldung eingeht, mit seinen Formularzeilen.</summary>
public class UStVABelegDetail
{
    public int BelegId { get; set; }
    public string BelegNr { get; set; } = string.Empty;
    public DateTime Datum { get; set; }
    public string Bezeichnung { get; set; } = string.Empty;
    public bool IstEinnahme { get; set; }
    public decimal Netto { get; set; }
    public decimal UstProzent { get; set; }
    public decimal UstBetrag { get; set; }
    public decimal Brutto { get; set; }
    public List<int> FormularZeilen { get; set; } = new();
    public UStVaPosition Position { get; set; }
    public string Hinweis { get; set; } = string.Empty;
}
