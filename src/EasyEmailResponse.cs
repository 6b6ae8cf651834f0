using System.Collections.Generic;

namespace EasyEmailForMandrill
{
    /// <summary>
    /// Contains the outcome of a Mandrill email request
    /// </summary>
    public class EasyEmailResponse
    {
        #region Properties

        bool errored;
        /// <summary>
        /// If true then there was an error whilst trying to attempt sending the email
        /// </summary>
        public bool Errored
        {
            get { return errored; }
            set { errored = value; }
        }

        /// <summary>
        /// True only when sent equals attempted, even when failures were also counted.
        /// </summary>
        bool allEmailsSent;
        /// <summary>
        /// Indicates whether all emails were sent successfully
        /// </summary>
        public bool AllEmailsSent
        {
            get { return allEmailsSent; }
            set { allEmailsSent = value; }
        }

        /// <summary>
        /// ReturnFailure sets this to zero, so a request that errored reports no attempts.
        /// </summary>
        int numberOfEmailsAttempted;
        /// <summary>
        /// The number of emails that there were to send
        /// </summary>
        public int NumberOfEmailsAttempted
        {
            get { return numberOfEmailsAttempted; }
            set { numberOfEmailsAttempted = value; }
        }

        int numberOfEmailsSent;
        /// <summary>
        /// The number of emails that were successfully send
        /// </summary>
        public int NumberOfEmailsSent
        {
            get { return numberOfEmailsSent; }
            set { numberOfEmailsSent = value; }
        }

        int numberOfEmailsFailed;
        /// <summary>
        /// The number of emails that failed to send
        /// </summary>
        public int NumberOfEmailsFailed
        {
            get { return numberOfEmailsFailed; }
            set { numberOfEmailsFailed = value; }
        }

        string message;
        /// <summary>
        /// A message indicating what happened whilst sending the emails
        /// </summary>
        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        /// <summary>
        /// Null on the ReturnFailure path, so callers must check before iterating.
        /// </summary>
        List<EmailFailure> emailFailures;
        /// <summary>
        /// A list of the failures that occured when trying to send the emails
        /// </summary>
        public List<EmailFailure> EmailFailures
        {
            get { return emailFailures; }
            set { emailFailures = value; }
        }

        List<EmailSuccess> emailSent;
        /// <summary>
        /// A list of the emails that were sent, including the returned EIDs
        /// </summary>
        public List<EmailSuccess> EmailSent
        {
            get { return emailSent; }
            set { emailSent = value; }
        }

        /// <summary>
        /// Holds "No raw response." when the outcome was built without a reply.
        /// </summary>
        string rawResponse;
        /// <summary>
        /// The raw response should you need it.
        /// </summary>
        public string RawResponse
        {
            get { return rawResponse; }
            set { rawResponse = value; }
        }

        #endregion

    }
}
