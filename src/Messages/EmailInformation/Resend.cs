/*
 * Holds one resend entry of a sent email, its time and address, as settable strings with no
 * checks.
 */
namespace EasyEmailForMandrill.Messages.EmailInformation
{
    public class Resend
    {
        string timeStamp;
        public string TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value; }
        }

        string email;
        public string Email
        {
            get { return email; }
            set { email = value; }
        }
    }
}
