namespace eBaySvc
{
    // Ein Typ des eBay-Trading-Dienstes (eBLBaseComponents) mit nur dem Feld, das gelesen wird.

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ebay:apis:eBLBaseComponents")]
    public partial class FeedbackDetailType {
        
        private string feedbackIDField;
        
        /// <remarks/>
        public string FeedbackID {
            get {
                return this.feedbackIDField;
            }
            set {
                this.feedbackIDField = value;
            }
        }
    }
}
