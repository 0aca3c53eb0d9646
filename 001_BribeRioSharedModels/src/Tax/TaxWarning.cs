/*
 * Immutable tax warning: code, message, and flags for blocking document generation or requiring
 * user confirmation.
 */
using BribeRio.SharedModels.Tax;

namespace BribeRio.SharedModels.Tax
{
    public sealed class TaxWarning
    {
        public string Code { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        public bool BlocksDocumentGeneration { get; init; }
        public bool RequiresUserConfirmation { get; init; }
    }
}
