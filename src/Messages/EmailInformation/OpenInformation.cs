/*
 * Holds the details of one open as settable strings, with the same shape as a click record but
 * without the link; no value is parsed or checked.
 */
namespace EasyEmailForMandrill.Messages.EmailInformation
{
    public class OpenInformation
    {
        /// <summary>
        /// Stored as text, so no date format is enforced.
        /// </summary>
        string timeStamp;
        public string TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value; }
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
