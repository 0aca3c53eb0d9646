/*
 * Kinds of segment in a time-stamp record, implicitly numbered 0–5.
 */
namespace BribeRio.SharedModels.Hr;

public enum StempelSegmentArt
{
    Auftrag,
    Intern,
    Pause,
    NichtZugeordnet,
    Kommen,
    Gehen,
}
