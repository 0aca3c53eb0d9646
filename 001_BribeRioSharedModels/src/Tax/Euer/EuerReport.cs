using System.Text.Json.Serialization;
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Tax.Euer.Formular;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Der EÜR-Bericht eines Zeitraums: die Zeilen, ihre Summen, das Ergebnis und was nicht
/// zugeordnet werden konnte. Wird als Quelle des Formulars als JSON gespeichert.
/// </summary>
public sealed class EuerReport
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }

    public List<EuerEntry> Entries { get; set; } = new();

    /// <summary>Hinweise zu Vorgängen, die nicht zugeordnet werden konnten.</summary>
    public List<EuerHinweis> NichtZugeordnet { get; set; } = new();

    /// <summary>Vorbehalte, unter denen der Bericht steht.</summary>
    public List<string> Vorbehalte { get; set; } = new();

    public decimal SumEinNetto { get; set; }
    public decimal SumEinUst { get; set; }
    public decimal SumEinGesamt { get; set; }
    public decimal SumAusNetto { get; set; }
    public decimal SumAusUst { get; set; }
    public decimal SumAusGesamt { get; set; }
    public decimal SumPaidVat { get; set; }
    public decimal EndVatLiability { get; set; }

    public EuerErgebnis? Ergebnis { get; set; }
    public EuerFeldsummen? Feldsummen { get; set; }

    /// <summary>True, wenn allein die Gegenprobe das Ergebnis sperrt.</summary>
    public bool NurDieGegenprobeSperrt { get; set; }

    /// <summary>Die Ereignisse, aus denen das Formular gerechnet wird; null ohne Ereignisquelle.</summary>
    public List<EuerTaxEvent>? FormularEreignisse { get; set; }

    public List<Anlagegut>? FormularAnlagenRegister { get; set; }
    public bool FormularAnlagenRegisterVollstaendig { get; set; }

    [JsonConverter(typeof(EuerBerichtFirmaJsonConverter))]
    public Firma? Firma { get; set; }
}
