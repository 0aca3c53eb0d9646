namespace BribeRio.Database.Kalender
{
    /// <summary>Ein Geburtstag aus einer Quelle: Id der Quelle, Name, Monat und Tag, bei Kunden die KundeId.</summary>
    public sealed record GeburtstagEintrag(int Id, string Name, int Monat, int Tag, int? KundeId);
}
