namespace BribeRio.Database.SqlRepository;

/// <summary>Wo ein Kommentar steht: Modul, Objekt und dessen Titel.</summary>
public sealed record KommentarOrt(string Modul, long ObjektId, string Titel);
