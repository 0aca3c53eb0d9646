namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Steuerentscheidungsschnittstelle. Sie gibt das <see cref="VatDecision"/> aus;
    /// <see cref="DecideDetailed"/> liefert zusätzlich ein ausführliches Ergebnis.
    /// </summary>
    public interface ITaxDecisionService
    {
        /// <summary>
        /// Gives only the decision, while DecideDetailed answers the same context with the fuller
        /// result.
        /// </summary>
        VatDecision Decide(VatContext ctx);

        /// <summary>
        /// Callers that need more than the plain decision take this method on the same context.
        /// </summary>
        TaxDecisionResult DecideDetailed(VatContext ctx);
    }
}
