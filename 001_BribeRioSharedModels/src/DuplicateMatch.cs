namespace BribeRio.SharedModels;

/// <summary>Worauf ein Dublettentreffer beruht.</summary>
public enum DuplicateMatch
{
    BelegId = 1
}
