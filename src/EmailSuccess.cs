namespace EasyEmailForMandrill
{
    /// <summary>
    /// Represents an email that successfully currently being sent or already sent by Mandrill
    /// </summary>
    public class EmailSuccess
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
        /// Use this value to look the message up later.
        /// </summary>
        string id;
        /// <summary>
        /// The id of the email, this id can be used to get information about the email in Mandrill
        /// </summary>
        public string ID
        {
            get { return id; }
            set { id = value; }
        }

        string status;
        /// <summary>
        /// The status of the email being sent to the recipient
        /// </summary>
        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        /// <summary>
        /// May be null when no reason was given.
        /// </summary>
        string rejectReason;
        /// <summary>
        /// The reject reason, if any, can be null. Can be used to work out why the email was rejected by the email sender
        /// </summary>
        public string RejectReason
        {
            get { return rejectReason; }
            set { rejectReason = value; }
        }


        /// <summary>
        /// Initialisation
        /// </summary>
        /// <param name="recipient">The recipient of the email</param>
        /// <param name="id">The ID of the email being sent, this can be used to then request data with regards to this email</param>
        /// <param name="status">The status of the email being sent</param>
        /// <param name="rejectReason">The reject reason, if any, can be null. Can be used to work out why the email was rejected by the email sender</param>
        public EmailSuccess(Recipient recipient, string id, string status, string rejectReason)
        {
            this.Recipient = recipient;
            this.ID = id;
            this.Status = status;
            this.RejectReason = rejectReason;
        }
    }
}
