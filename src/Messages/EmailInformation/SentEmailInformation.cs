/*
 * Gathers what is known about one sent email: single values as strings, two counts as ints, and
 * lists of click, open, SMTP event, resend and metadata records. It only stores values and fills
 * nothing itself. Every list property starts as null until it is assigned, so a reader must check
 * for null before iterating.
 */
using System.Collections.Generic;

namespace EasyEmailForMandrill.Messages.EmailInformation
{
    public class SentEmailInformation
    {

        /// <summary>
        /// Text rather than a DateTime, so no date format is checked here.
        /// </summary>
        string timeStamp;
        public string TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value; }
        }

        string id;
        public string ID
        {
            get { return id; }
            set { id = value; }
        }

        string sender;
        public string Sender
        {
            get { return sender; }
            set { sender = value; }
        }

        string template;
        public string Template
        {
            get { return template; }
            set { template = value; }
        }

        string subject;
        public string Subject
        {
            get { return subject; }
            set { subject = value; }
        }

        string email;
        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        /// <summary>
        /// Null until assigned; an empty list and null are distinct states.
        /// </summary>
        List<string> tags;
        public List<string> Tags
        {
            get { return tags; }
            set { tags = value; }
        }

        /// <summary>
        /// A separate int from the Opens list, so nothing keeps it equal to Opens.Count. The same
        /// holds for NumberOfClicks and Clicks, and a caller setting one must keep the other in
        /// step.
        /// </summary>
        int numberOfOpens;
        public int NumberOfOpens
        {
            get { return numberOfOpens; }
            set { numberOfOpens = value; }
        }

        int numberOfClicks;
        public int NumberOfClicks
        {
            get { return numberOfClicks; }
            set { numberOfClicks = value; }
        }

        List<OpenInformation> opens;
        public List<OpenInformation> Opens
        {
            get { return opens; }
            set { opens = value; }
        }

        List<ClickInformation> clicks;
        public List<ClickInformation> Clicks
        {
            get { return clicks; }
            set { clicks = value; }
        }

        string state;
        /// <summary>
        /// A plain string, so any status text is accepted as it is given.
        /// </summary>
        public string State
        {
            get { return state; }
            set { state = value; }
        }

        List<MetaData> metaData;
        public List<MetaData> MetaData
        {
            get { return metaData; }
            set { metaData = value; }
        }

        List<SMTPEvent> sMTPEvents;
        public List<SMTPEvent> SMTPEvents
        {
            get { return sMTPEvents; }
            set { sMTPEvents = value; }
        }

        List<Resend> resends;
        public List<Resend> Resends
        {
            get { return resends; }
            set { resends = value; }
        }

        
    }
}
