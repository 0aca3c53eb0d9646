namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Der tatsaechlich geforderte Betrag eines Belegs (<see cref="AnzahlungsBetragRegel"/>).
    /// <paramref name="AusDemAbschlag"/> ist true, wenn der Betrag aus der Abschlagsforderung
    /// statt aus dem Kopf stammt; <paramref name="Hinweis"/> nennt, warum er nicht bestimmbar war.
    /// </summary>
    public sealed record AnzahlungsBetrag(
        decimal Netto,
        decimal Ust,
        decimal Brutto,
        bool AusDemAbschlag,
        EuerHinweisGrund? Hinweis);
}
