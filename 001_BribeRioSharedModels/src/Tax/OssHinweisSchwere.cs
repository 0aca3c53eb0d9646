namespace BribeRio.SharedModels.Tax
{
    public enum OssHinweisSchwere
    {
        Gelb,
        Rot
    }
}
