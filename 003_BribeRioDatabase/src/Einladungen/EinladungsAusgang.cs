/*
 * Enumerates how the invitation flow can end, with separate failure cases for reading invitations
 * and for sending the answer.
 */
namespace BribeRio.Database.Einladungen;

/// <summary>Wie der Einladungsablauf ausging.</summary>
public enum EinladungsAusgang
{
    Keine,
    Angenommen,
    NichtMehrOffen,
    Abgebrochen,
    LesenGescheitert,
    AntwortGescheitert,
}
