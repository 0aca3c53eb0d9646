/*
 * Time buckets for chat entries, from Heute to Frueher; Heute is the default.
 */
namespace BribeRio.SharedModels.TeamChat;

public enum ChatZeitArt
{
    Heute,
    Gestern,
    DieseWoche,
    Frueher
}
