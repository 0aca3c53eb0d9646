using System;

namespace BribeRio.SharedModels.Ebay
{
    /// <summary>
    /// Exception for errors when retrieving detailed eBay listing information.
    /// </summary>
    public sealed class EbayDetailAbrufException : EbaySucheException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EbayDetailAbrufException"/> class.
        /// </summary>
        /// <param name="message">The error message</param>
        public EbayDetailAbrufException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EbayDetailAbrufException"/> class.
        /// </summary>
        /// <param name="message">The error message</param>
        /// <param name="inner">The inner exception</param>
        public EbayDetailAbrufException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
