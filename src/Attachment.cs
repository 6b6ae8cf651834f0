namespace EasyEmailForMandrill
{
    /// <summary>
    /// Represents an attachment to be sent with an email
    /// </summary>
    public class Attachment
    {

        #region Properties

        /// <summary>
        /// Only the path is stored here; FileName, MimeType and Base64Encoded start null and are
        /// filled later.
        /// </summary>
        string filePath;
        /// <summary>
        /// The full path of the attachment
        /// </summary>
        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        Constants.AttachmentType attachmentType;
        /// <summary>
        /// The type of attachment that this is, e.g. Text, image, PDF
        /// </summary>
        public Constants.AttachmentType AttachmentType
        {
            get { return attachmentType; }
            set { attachmentType = value; }
        }

        /// <summary>
        /// Internal, so callers cannot supply preencoded content and must go through FilePath.
        /// </summary>
        string base64Encoded;
        /// <summary>
        /// Holds the base 64 encoded version of the resource
        /// </summary>
        internal string Base64Encoded
        {
            get { return base64Encoded; }
            set { base64Encoded = value; }
        }

        string fileName;
        /// <summary>
        /// The name of the file that will be sent in Mandrill
        /// </summary>
        internal string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        string mimeType;
        /// <summary>
        /// The mime type of the file that will be sent in Mandrill
        /// </summary>
        internal string MimeType
        {
            get { return mimeType; }
            set { mimeType = value; }
        }


        #endregion


        /// <summary>
        /// Initialisation
        /// </summary>
        /// <param name="filePath">The full path to the file template</param>
        /// <param name="attachmentType">The type of attachment(text, image or pdf)</param>
        public Attachment(string filePath, Constants.AttachmentType attachmentType)
        {
            this.FilePath = filePath;
            this.AttachmentType = attachmentType;
        }
    }
}
