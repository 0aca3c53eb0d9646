/*
 * Presence states ascending from Online (0) through Inaktiv to Offline (2).
 */
namespace BribeRio.SharedModels.Enums;

public enum UserPresenceStatus
{
    Online = 0,
    Inaktiv = 1,
    Offline = 2
}
