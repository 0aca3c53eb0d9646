namespace BribeRio.SharedModels.Beleg;

public enum DuplicateMatch
{
    BelegId = 1
}
