/*
 * Defines eBay search exceptions, with the authentication exception deriving from the general
 * search exception so that catching the base type also catches authentication failures.
 */
using System;

namespace BribeRio.SharedModels.Ebay;

public class EbaySucheException : Exception
{
    public EbaySucheException(string message)
        : base(message) { }

    /// <summary>
    /// Keeps the causing exception as InnerException.
    /// </summary>
    public EbaySucheException(string message, Exception inner)
        : base(message, inner) { }
}

/// <summary>
/// Wird geworfen, wenn die eBay-Authentifizierung abbricht.
/// </summary>
public sealed class EbayAuthentifizierungsException : EbaySucheException
{
    public EbayAuthentifizierungsException(string message)
        : base(message) { }

    public EbayAuthentifizierungsException(string message, Exception inner)
        : base(message, inner) { }
}
