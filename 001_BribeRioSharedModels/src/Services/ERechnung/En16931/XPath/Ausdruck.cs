namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath
{
}
