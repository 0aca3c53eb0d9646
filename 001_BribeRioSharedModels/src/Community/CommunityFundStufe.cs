namespace BribeRio.SharedModels.Community;

public enum CommunityFundStufe
{
    Hart,
    Name,
    Hinweis
}
