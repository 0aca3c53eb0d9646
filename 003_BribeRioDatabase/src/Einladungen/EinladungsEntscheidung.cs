namespace BribeRio.Database.Einladungen;

/// <summary>Die Antwort des Benutzers auf eine offene Einladung.</summary>
public enum EinladungsEntscheidung
{
    Annehmen,
    Ablehnen,
}
