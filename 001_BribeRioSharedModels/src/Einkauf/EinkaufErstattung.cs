namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Wie über eine Erstattung entschieden ist — die dritte Schicht neben Ware und Geld.
/// </summary>
public enum EinkaufErstattungLage
{
    /// <summary>Die Bestellung ist nicht storniert — die Frage stellt sich nicht.</summary>
    Gegenstandslos,

    /// <summary>Storniert, überwiesen, und noch nicht entschieden, ob Geld zurückkommt.</summary>
    Offen,

    /// <summary>Es ist beschlossen: Geld kommt zurück.</summary>
    Erhalten,

    /// <summary>Es ist beschlossen: es kommt keins.</summary>
    Ohne
}

/// <summary>
/// Was die Buchhaltung bei der Bestätigung einträgt.
/// </summary>
public enum EinkaufErstattungWahl
{
    /// <summary>Sie hat noch nicht geantwortet — die Bestätigung wartet.</summary>
    Offen,

    /// <summary>Eine Erstattung wird erwartet.</summary>
    Erwartet,

    /// <summary>Geld kommt zurück; der Betrag steht im Feld daneben.</summary>
    Erhalten,

    /// <summary>Es kommt keins.</summary>
    Keine
}

/// <summary>
/// Die Entscheidung um die Gutschrift herum. Die Regeln hier treffen nichts von
/// selbst und buchen nichts still: sie sagen nur, wo eine Bestellung beim Geld steht
/// und was eine Wahl der Buchhaltung einträgt.
/// </summary>
public static class EinkaufErstattung
{
    /// <summary>
    /// Wo die Bestellung beim Geld steht. Der Anzeiger der Tabelle, der Zustand des
    /// Zahlfelds und der Schritt der Bestätigung lesen alle dasselbe Ergebnis.
    /// </summary>
    /// <param name="istStorniert">Ob die Bestellung storniert ist. Ohne Storno gibt es
    /// nichts zu entscheiden.</param>
    /// <param name="istBezahlt">Ob der Betrag überwiesen ist.</param>
    /// <param name="gutschriftAm">Der Tag des Entscheids, falls schon einer getroffen ist.</param>
    /// <param name="gutschriftBetrag">Der entschiedene Betrag.</param>
    public static EinkaufErstattungLage Bestimme(
        bool istStorniert,
        bool istBezahlt,
        DateTime? gutschriftAm,
        decimal? gutschriftBetrag)
    {
        // A non-cancelled order is Gegenstandslos whatever its payment or credit data say.
        if (!istStorniert)
            return EinkaufErstattungLage.Gegenstandslos;

        // Ein Entscheid (Tag und Betrag) gilt auch dann, wenn noch nicht überwiesen ist:
        // Tag mit positivem Betrag → Erhalten, Tag ohne Betrag → Ohne.
        if (gutschriftAm.HasValue)
        {
            // A missing amount counts as zero, so a decision day with a null, zero or negative
            // amount reads as Ohne. For example, a day with 25.00 gives Erhalten and a day with
            // null gives Ohne.
            return gutschriftBetrag.GetValueOrDefault() > 0
                ? EinkaufErstattungLage.Erhalten
                : EinkaufErstattungLage.Ohne;
        }
        // Cancelled, undecided and not yet transferred leaves nothing to get back, so this is not
        // Offen.
        if (!istBezahlt)
            return EinkaufErstattungLage.Gegenstandslos;
        return EinkaufErstattungLage.Offen;
    }

    /// <summary>
    /// Was die Buchhaltung einträgt, wenn sie bestätigt:
    /// <list type="bullet">
    /// <item><see cref="EinkaufErstattungWahl.Erhalten"/> — das Geld kommt: heute und der
    /// Betrag (nie unter null).</item>
    /// <item><see cref="EinkaufErstattungWahl.Keine"/> — es kommt keins: heute und null Euro.</item>
    /// </list>
    /// Jede andere Wahl trägt nichts ein.
    /// </summary>
    public static (DateTime? Am, decimal? Betrag) Uebernimm(
        EinkaufErstattungWahl wahl,
        DateTime heute,
        decimal betrag)
    {
        switch (wahl)
        {
            case EinkaufErstattungWahl.Erhalten:
                // The time of day is dropped, and a negative amount is clamped to zero. Entering
                // −5 stores 0, which Bestimme then reads as Ohne, because Erhalten needs more than
                // zero.
                return (heute.Date, Math.Max(0, betrag));
            case EinkaufErstattungWahl.Keine:
                return (heute.Date, 0m);
            default:
                // Offen and Erwartet both leave the decision empty, so a paid, cancelled order
                // stays Offen in Bestimme.
                return (null, null);
        }
    }

    /// <summary>
    /// Was die Wahl zuerst vorschlägt — damit sie nur noch korrigieren muss:
    /// überwiesen wird eine Erstattung erwartet, sonst keine.
    /// </summary>
    public static EinkaufErstattungWahl Vorschlag(bool istBezahlt)
        => istBezahlt ? EinkaufErstattungWahl.Erwartet : EinkaufErstattungWahl.Keine;

    /// <summary>
    /// Der Schlüssel des Hinweises unter der Tabelle. Eine Anweisung, kein
    /// Statussatz: er sagt, was zu tun bleibt, und tut es nicht selbst.
    /// </summary>
    public static string TextSchluessel(EinkaufErstattungLage lage)
        => lage switch
        {
            EinkaufErstattungLage.Offen => "Purchasing.Refund.State.Offen",
            EinkaufErstattungLage.Erhalten => "Purchasing.Refund.State.Erhalten",
            EinkaufErstattungLage.Ohne => "Purchasing.Refund.State.Ohne",
            _ => string.Empty
        };
}
