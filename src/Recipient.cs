namespace EasyEmailForMandrill
{
    /// <summary>
    /// A recipient of the email
    /// </summary>
    public class Recipient
    {
        /// <summary>
        /// Not validated here; checks happen in Utilities.ValidateEmailAddress_Internal and depend
        /// on the EE.ValidateEmailAddresses setting.
        /// </summary>
        string emailAddress;
        /// <summary>
        /// The email address of the recipient of the 
        /// </summary>
        public string EmailAddress
        {
            get { return emailAddress; }
            private set { emailAddress = value; }
        }

        /// <summary>
        /// Not used for sending; it only helps map recipients back to another system.
        /// </summary>
        string thirdPartyReference;
        /// <summary>
        /// A third party reference(i.e. another identifier, can be anything), that can assist in mapping up the recipients to a third party system.
        /// </summary>
        public string ThirdPartyReference
        {
            get { return thirdPartyReference; }
            set { thirdPartyReference = value; }
        }

        string displayName;
        /// <summary>
        /// A display name for the email address to show(e.g. John Doe in addition to the email address)
        /// </summary>
        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }

        /// <summary>
        /// Initialisation
        /// </summary>
        /// <param name="emailAddress">The email address of the recipient of the</param>
        public Recipient(string emailAddress)
        {
            // Null or malformed addresses are accepted here without complaint.
            this.EmailAddress = emailAddress;
        }

        /// <summary>
        /// Initialisation
        /// </summary>
        /// <param name="emailAddress">The email address of the recipient of the</param>
        /// <param name="displayName">A display name for the email address to show(e.g. John Doe in addition to the email address)</param>
        public Recipient(string emailAddress, string displayName)
        {
            this.EmailAddress = emailAddress;
            this.DisplayName = displayName;
        }

        /// <summary>
        /// Initialisation
        /// </summary>
        /// <param name="emailAddress">The email address of the recipient of the</param>
        /// <param name="displayName">A display name for the email address to show(e.g. John Doe in addition to the email address)</param>
        /// <param name="thirdPartyReference">A third party reference(i.e. another identifier, can be anything), that can assist in mapping up the recipients to a third party system.</param>
        public Recipient(string emailAddress, string displayName, string thirdPartyReference)
        {
            this.EmailAddress = emailAddress;
            this.DisplayName = displayName;
            this.ThirdPartyReference = thirdPartyReference;
        }

    }
}
