/*
 * Carries two settable string values in a sent email's record; nothing here fills or checks them.
 */
namespace EasyEmailForMandrill.Messages.EmailInformation
{
    public class MetaData
    {
        string userID;
        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }

        string website;
        public string Website
        {
            get { return website; }
            set { website = value; }
        }
    }
}
