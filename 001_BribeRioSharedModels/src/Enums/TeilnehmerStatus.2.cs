/*
 * Reply states of an invited participant, implicitly numbered 0 to 3.
 */
namespace BribeRio.SharedModels.Enums;

public enum TeilnehmerStatus
{
    Eingeladen,
    Zugesagt,
    Abgesagt,
    Vorbehalt
}
