/*
 * Holds one SMTP event of a sent email as three settable strings for the time, the type and the
 * detail text; none of them is parsed or validated.
 */
using System;

namespace EasyEmailForMandrill.Messages.EmailInformation
{
    public class SMTPEvent
    {
        string timeStamp;
        public string TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value; }
        }

        string type;
        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        string information;
        public string Information
        {
            get { return information; }
            set { information = value; }
        }

        
    }
}
