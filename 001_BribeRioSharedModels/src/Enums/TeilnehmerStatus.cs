/*
 * Replies to an invitation; Eingeladen is 0, so an unanswered state is the default.
 */
namespace BribeRio.SharedModels.Enums;

public enum TeilnehmerStatus
{
    Eingeladen = 0,
    Zugesagt   = 1,
    Abgesagt   = 2,
    Vorbehalt  = 3,
}
