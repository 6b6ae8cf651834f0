namespace EasyEmailForMandrill
{
    /// <summary>
    /// Represents a custom email header to be sent with the email(e.g. Reply-To)
    /// </summary>
    public class EmailHeader
    {
        /// <summary>
        /// Compared ignoring case when checking duplicates, and must not be null in a list being
        /// checked.
        /// </summary>
        string name;
        /// <summary>
        /// The name of the header in which the reply address should be in
        /// </summary>
        public string Name
        {
            get { return name; }
            private set { name = value; }
        }

        string content;
        /// <summary>
        /// The content of the reply address
        /// </summary>
        public string Content
        {
            get { return content; }
            private set { content = value; }
        }


        /// <summary>
        /// Initialisation
        /// </summary>
        /// <param name="name">The name of the header in which the reply address should be in</param>
        /// <param name="content">The content of the reply address</param>
        public EmailHeader(string name, string content)
        {
            this.Name = name;
            this.Content = content;
        }
    }
}
