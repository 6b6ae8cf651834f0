namespace EasyEmailForMandrill
{
    /// <summary>
    /// Both values are fixed at construction; the private setters keep the pair from changing
    /// afterwards.
    /// </summary>
    public class EmailContent
    {
        /// <summary>
        /// Name to be replaced, either in an email template or in an attachment.
        /// </summary>
        string placeholder;
        public string Placeholder
        {
            get { return placeholder; }
            private set { placeholder = value; }
        }

        string content;
        /// <summary>
        /// The content of the property
        /// </summary>
        public string Content
        {
            get { return content; }
            private set { content = value; }
        }


        /// <summary>
        /// Initialisation
        /// </summary>
        /// <param name="placeholder">The name of the property, wether thats in an email template or an attachment</param>
        /// <param name="content">The content to replace the property with.</param>
        public EmailContent(string placeholder, string content)
        {
            this.Placeholder = placeholder;
            this.Content = content;
        }
    }
}
