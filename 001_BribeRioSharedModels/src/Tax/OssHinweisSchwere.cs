namespace BribeRio.SharedModels.Tax
{
    /// <summary>Rot hat den höheren Wert, damit es beim absteigenden Sortieren vor Gelb steht.</summary>
    public enum OssHinweisSchwere
    {
        Gelb,
        Rot
    }
}
