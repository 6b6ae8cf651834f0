/*
 * Holds the details of one click as settable string properties, with no parsing or checks, so each
 * value stays exactly as it was assigned.
 */
namespace EasyEmailForMandrill.Messages.EmailInformation
{
    public class ClickInformation
    {
        string timeStamp;
        /// <summary>
        /// Kept as text rather than a DateTime, so no date format is checked or converted here.
        /// </summary>
        public string TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value; }
        }

        string url;
        /// <summary>
        /// Stored as a plain string, so the link is not checked to be a well-formed URI.
        /// </summary>
        public string URL
        {
            get { return url; }
            set { url = value; }
        }

        string ipAddress;
        public string IPAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        string location;
        public string Location
        {
            get { return location; }
            set { location = value; }
        }

        string userAgent;
        public string UserAgent
        {
            get { return userAgent; }
            set { userAgent = value; }
        }
    }
}
