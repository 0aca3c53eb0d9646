using System;
using System.Globalization;

namespace BribeRio.SharedModels.Licensing;

/// <summary>
/// Der Stand der Belegdecke eines Tarifs in einem Monat: die Grenze (null = unbegrenzt),
/// die bereits angelegten Belege und der Monatsanfang.
/// </summary>
public sealed record BelegKontingentStand(int? Grenze, int Verbraucht, DateTime MonatVon)
{
    /// <summary>
    /// Null means no monthly cap at all. A cap of 0 is still a cap and counts as reached at once.
    /// </summary>
    public bool Unbegrenzt => Grenze == null;

    /// <summary>
    /// This is never negative. With a cap of 100 and 130 documents created, Rest is 0, not -30.
    /// </summary>
    public int? Rest => Grenze == null ? null : Math.Max(0, Grenze.Value - Verbraucht);

    public bool Erreicht => Grenze != null && Verbraucht >= Grenze.Value;

    /// <summary>Ab 80 Prozent der Grenze, solange sie noch nicht erreicht ist.</summary>
    public bool Knapp => Grenze != null && !Erreicht && Verbraucht * 100L >= Grenze.Value * 80L;

    /// <summary>
    /// The "is &gt; 0" test prevents a division by zero. A cap of 0 or no cap gives 0, and
    /// overshoot is clamped to 1.0.
    /// </summary>
    public double Anteil => Grenze is > 0
        ? Math.Min(1.0, (double)Verbraucht / Grenze.Value)
        : 0.0;

    /// <summary>Der Monat, ab dem ein erneutes Anlegen wieder zaehlt.</summary>
    public DateTime NaechsterMonat => MonatVon.AddMonths(1);

    /// <summary>
    /// Without a cap, the singular "Beleg" is used only for exactly one document.
    /// </summary>
    public string Kurztext => Grenze is int g
        ? $"{BelegKontingent.Zahl(Verbraucht)} von {BelegKontingent.Zahl(g)} Belegen im {BelegKontingent.MonatsName(MonatVon)}"
        : $"{BelegKontingent.Zahl(Verbraucht)} {(Verbraucht == 1 ? "Beleg" : "Belege")} im {BelegKontingent.MonatsName(MonatVon)}, ohne Monatsgrenze";

    /// <summary>
    /// Der Satz, den der Anwender beim Speichern sieht. Bewusst in Deutsch und mit der
    /// Aussage, dass das Schreiben wieder geht.
    /// Die Zahlen kommen aus der Grenze des Tarifs, nicht fest aus dem Text.
    /// </summary>
    public string ErreichtSatz(string? tarifname)
    {
        // A blank name falls back to "Ihr Tarif", and other names are trimmed.
        string tarif = string.IsNullOrWhiteSpace(tarifname) ? "Ihr Tarif" : "Ihr Tarif " + tarifname.Trim();
        // Die Grenze steht hier immer fest: Erreicht kommt nur bei eigener Decke.
        string g = BelegKontingent.Zahl(Grenze ?? 0);
        // The date is always formatted in de-DE. NaechsterMonat is MonatVon plus one month, so
        // 01.03.2025 leads to 01.04.2025.
        return $"{tarif} enthält {g} Belege pro Monat, und im {BelegKontingent.MonatsName(MonatVon)} sind alle {g} angelegt. " +
               $"Neue Angebote, Aufträge, Lieferscheine und Rechnungen sind ab dem {NaechsterMonat.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"))} " +
               "wieder möglich oder sofort mit einem größeren Tarif. Als Entwurf speichern, Korrigieren, Stornieren und Mahnen gehen weiter.";
    }
}

/// <summary>
/// Wird beim Anlegen eines Belegs geworfen, wenn die Belegdecke des Tarifs erreicht ist.
/// Der Text kommt aus dem Stand, damit er dieselben Worte nutzt wie die Anzeige.
/// </summary>
public sealed class BelegKontingentErreichtException : InvalidOperationException
{
    /// <summary>
    /// The message is built once from the Stand, so it uses the same wording as the display.
    /// </summary>
    public BelegKontingentErreichtException(BelegKontingentStand stand, string? tarifname)
        : base(stand.ErreichtSatz(tarifname))
    {
        Stand = stand;
        Tarifname = tarifname;
    }

    public BelegKontingentStand Stand { get; }

    public string? Tarifname { get; }
}
