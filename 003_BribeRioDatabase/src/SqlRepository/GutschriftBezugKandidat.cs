namespace BribeRio.Database.SqlRepository
{
    /// <summary>Ein Eingangsbeleg, auf den sich eine Gutschrift beziehen kann.</summary>
    public sealed record GutschriftBezugKandidat(int Id, string? ExterneRechnungsNr, string? ZahlungsempfaengerName,
        DateTime Rechnungsdatum, decimal Brutto);
}
