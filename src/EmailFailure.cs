namespace EasyEmailForMandrill
{
    /// <summary>
    /// Represents a failure whilst sending an email
    /// </summary>
    public class EmailFailure
    {
        Recipient recipient;
        /// <summary>
        /// The recipient of the email
        /// </summary>
        public Recipient Recipient
        {
            get { return recipient; }
            private set { recipient = value; }
        }
        
        /// <summary>
        /// Free text with no fixed set of values.
        /// </summary>
        string reason;
        /// <summary>
        /// The reason why the email failed to send
        /// </summary>
        public string Reason
        {
            get { return reason; }
            private set { reason = value; }
        }


        /// <summary>
        /// Initialisation
        /// </summary>
        /// <param name="recipient">The recipient the email failed to send to</param>
        /// <param name="reason">The reason why the email failed to send</param>
        public EmailFailure(Recipient recipient, string reason)
        {
            this.Recipient = recipient;
            this.Reason = reason;
        }
    }
}
