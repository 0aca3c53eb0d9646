namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Ergebnis der kaskadenfreien Löschprüfung. Cascades ohne Begründung sind nicht zulässig.
    /// </summary>
    public enum EingangLoeschCode
    {
        /// <summary>
        /// Erlaubt is 0 and every blocking code is nonzero, so a check can simply test for a value
        /// other than 0.
        /// </summary>
        Erlaubt = 0,
        /// <summary>
        /// Each blocker names one kind of reference that prevents deletion, because no cascading
        /// delete is performed.
        /// </summary>
        BlockiertHatAnhaenge = 20,
        BlockiertHatReparaturbezug = 30,
        BlockiertHatErwartungsbezug = 40,
        BlockiertHatRetoureOderDokument = 50
    }
}
