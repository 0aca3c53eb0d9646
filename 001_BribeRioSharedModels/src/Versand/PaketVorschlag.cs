namespace BribeRio.SharedModels.Versand
{
    /// <summary>
    /// Noch nicht gespeicherter Paket-Vorschlag (Gesamtgewicht und Kantenmaße).
    /// </summary>
    public sealed record PaketVorschlag(decimal GewichtKg, decimal? LaengeCm, decimal? BreiteCm, decimal? HoeheCm);
}
