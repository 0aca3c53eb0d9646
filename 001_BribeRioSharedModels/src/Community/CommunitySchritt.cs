/*
 * Defines a single community step, Keiner, which is also its default.
 */
namespace BribeRio.SharedModels.Community;

public enum CommunitySchritt
{
    Keiner
}
