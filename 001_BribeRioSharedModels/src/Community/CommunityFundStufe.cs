namespace BribeRio.SharedModels.Community;

/// <summary>Die Stufe eines Fundes; harte Funde stehen vorn (CommunityTextBefund.Arten sortiert danach).</summary>
public enum CommunityFundStufe
{
    Hart,
    Name,
    Hinweis
}
