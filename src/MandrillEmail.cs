/*
 * Builds one outgoing email for the Mandrill messages API and sends it to a list of recipients,
 * either as literal HTML and plain-text bodies or as a reference to a stored Mandrill template.
 * Each constructor picks the body source (strings, a database template request, files or URLs, or
 * a Template), calls SetDefaultValues to create the lists, and keeps only recipients that pass
 * Utilities validation. Public methods then change the shared private state: placeholder
 * replacement in the bodies, headers, global and per-recipient merge variables, analytics
 * settings, attachments and tracking flags. Send reads the API key from app settings and
 * base64-encodes attachment files. It then has ToRequest turn all that state into a hand-built
 * JSON string, posts it, and maps each result element of the XML reply to a success or failure in
 * the returned outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Net.Mime;
using System.Web;
using System.Net.Mail;
using EasyEmailForMandrill.MandrillTemplate;
using EasyEmailForMandrill.MergeVars;
using System.Configuration;

namespace EasyEmailForMandrill
{
    /// <summary>
    /// The expected order is to construct, adjust with the public methods, then call Send; all
    /// state lives in private auto-properties that only this class reads.
    /// </summary>
    public class MandrillEmail
    {
        #region private members

        /// <summary>
        /// Holds only addresses that passed Utilities validation in a constructor or AddRecipient.
        /// ToRequest writes each one as a "to" entry, and Send matches reply addresses back against
        /// this list case-insensitively.
        /// </summary>
        private List<Recipient> Recipients { get; set; }
        /// <summary>
        /// Set from the constructor's from argument. Send replaces a null or empty value with
        /// Utilities.GetDefaultFrom before the request is built.
        /// </summary>
        private string From { get; set; }
        /// <summary>
        /// Every constructor sets this equal to From, so the display name is the address itself
        /// until SetFromName changes it.
        /// </summary>
        private string FromName { get; set; }
        private string Subject { get; set; }
        /// <summary>
        /// Null in the Template constructors, where the body comes from the stored template.
        /// JsonEscape passes null through, and String.Format writes a null argument as empty text.
        /// </summary>
        private string HTMLBodyText { get; set; }
        private string PlainTextBodyText { get; set; }
        /// <summary>
        /// Each entry is written as one item of google_analytics_domains, but only when the list is
        /// non-empty.
        /// </summary>
        private List<string> GoogleAnalyticsDomains { get; set; }
        private string GoogleAnalyticsCampaign { get; set; }
        /// <summary>
        /// Send fills FileName, MimeType and Base64Encoded on these same objects just before
        /// ToRequest reads them.
        /// </summary>
        private List<Attachment> Attachments { get; set; }
        /// <summary>
        /// Chooses both the endpoint in Send and whether ToRequest writes template_name and
        /// template_content. AddContent refuses emails of the Template type.
        /// </summary>
        private Constants.MandrillEmailType MandrillEmailType { get; set; }
        private List<string> GoodStatuses { get; set; }
        /// <summary>
        /// Set only by the Template constructors. ToRequest reads its Name and TemplateContents
        /// only when the type is Template.
        /// </summary>
        private Template MandrillTemplate { get; set; }
        private bool TrackOpens { get; set; }
        private bool TrackClicks { get; set; }
        /// <summary>
        /// When true, ToRequest sends preserve_recipients as false; when false, it sends true.
        /// </summary>
        private bool BulkSending { get; set; }

        /// <summary>
        /// Header names are kept unique by Utilities.ValidateNewEmailHeader, because they become
        /// keys of a JSON object.
        /// </summary>
        private List<EmailHeader> Headers { get; set; }
        private List<GlobalMergeVar> GlobalMergeVars { get; set; }
        /// <summary>
        /// Meant to hold at most one entry per recipient address, each with its own list of Vars.
        /// </summary>
        private List<MergeVar> MergeVars { get; set; }

        private AlternateView HTMLBody
        {
            // Each read builds a new AlternateView from the current text with ASCII encoding, so
            // it reflects any AddContent replacements made before the read.
            get { return AlternateView.CreateAlternateViewFromString(HTMLBodyText, Encoding.ASCII, "text/html"); }
        }

        private AlternateView PlainTextBody
        {
            get { return AlternateView.CreateAlternateViewFromString(PlainTextBodyText, Encoding.ASCII, "text/plain"); }
        }

        #endregion private members

        #region public constructors

        /// <summary>
        /// The single body string is used as both the HTML and the plain-text part, so the
        /// plain-text part carries any HTML markup unchanged.
        /// </summary>
        public MandrillEmail(Recipient recipient,
                            string from,
                            string subject,
                            string body)
        {
            MandrillEmailType = Constants.MandrillEmailType.Normal;
            SetDefaultValues();
            // If validation returns false, the recipient is not added and no exception is raised
            // here, so the email can end up with no recipients.
            if (Utilities.ValidateEmailAddress_Internal(recipient))
            {
                Recipients.Add(recipient);
            }
            // The same value fills From and FromName; call SetFromName afterwards for a separate
            // display name.
            From = from;
            FromName = from;
            Subject = subject;
            HTMLBodyText = body;
            PlainTextBodyText = body;

        }

        /// <summary>
        /// The two bodies are kept apart, and AddContent later replaces placeholders in each of
        /// them independently.
        /// </summary>
        public MandrillEmail(Recipient recipient,
                            string from,
                            string subject,
                            string HTMLBody,
                            string plainTextBody)
        {
            MandrillEmailType = Constants.MandrillEmailType.Normal;
            SetDefaultValues();
            if (Utilities.ValidateEmailAddress_Internal(recipient))
            {
                Recipients.Add(recipient);
            }
            From = from;
            FromName = from;
            Subject = subject;
            HTMLBodyText = HTMLBody;
            PlainTextBodyText = plainTextBody;
        }

        /// <summary>
        /// The bodies stay null here. ToRequest takes template_name and template_content from
        /// mandrillTemplate, and the subject given here is still sent inside the message.
        /// </summary>
        public MandrillEmail(Recipient recipient,
                            string from,
                            string subject,
                            Template mandrillTemplate)
        {
            MandrillEmailType = Constants.MandrillEmailType.Template;
            SetDefaultValues();
            if (Utilities.ValidateEmailAddress_Internal(recipient))
            {
                Recipients.Add(recipient);
            }
            MandrillTemplate = mandrillTemplate;
            From = from;
            FromName = from;
            Subject = subject;
        }

        /// <summary>
        /// GetTemplate runs before the recipient is checked, so a failure fetching the template
        /// throws before anything is added. The subject and both bodies come from the returned
        /// DatabaseTemplate. The type stays Normal, so AddContent still works on them.
        /// </summary>
        public MandrillEmail(Recipient recipient, string from, DatabaseTemplateRequest databaseTemplateRequest)
        {
            MandrillEmailType = Constants.MandrillEmailType.Normal;
            SetDefaultValues();
            DatabaseTemplate template = databaseTemplateRequest.GetTemplate();
            if (Utilities.ValidateEmailAddress_Internal(recipient))
            {
                Recipients.Add(recipient);
            }
            From = from;
            FromName = from;
            Subject = template.Subject;
            HTMLBodyText = template.HTMLMessage;
            PlainTextBodyText = template.PlainTextMessage;
        }

        public MandrillEmail(Recipient recipient,
                            string from,
                            string subject,
                            string templatePath_PlainText,
                            string templatePath_HTML,
                            Constants.TemplatePathType templatePathType)
        {
            MandrillEmailType = Constants.MandrillEmailType.Normal;
            SetDefaultValues();
            // If templatePathType is neither FilePath nor URI, neither branch runs and both bodies
            // stay empty strings.
            string plainText = "";
            string HTMLBody = "";

            try
            {
                // For files, the plain text is read first and the HTML second. StreamReader uses
                // its default encoding detection, which is UTF-8 unless a byte order mark says
                // otherwise.
                if (templatePathType == Constants.TemplatePathType.FilePath)
                {
                    StreamReader reader = new StreamReader(templatePath_PlainText);
                    plainText = reader.ReadToEnd();
                    reader.Close();
                    reader = new StreamReader(templatePath_HTML);
                    HTMLBody = reader.ReadToEnd();
                    reader.Close();
                }

                // For URIs, the HTML is downloaded before the plain text, the reverse of the file
                // branch. The bytes are decoded as UTF-8 whatever charset the server declares.
                if (templatePathType == Constants.TemplatePathType.URI)
                {
                    using (WebClient client = new WebClient())
                    {
                        var data = client.DownloadData(templatePath_HTML);
                        HTMLBody = Encoding.UTF8.GetString(data);

                        data = client.DownloadData(templatePath_PlainText);
                        plainText = Encoding.UTF8.GetString(data);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or download error is rethrown as a plain Exception that carries only
                // the original message text, not its type or stack trace.
                throw new Exception(string.Format("There was a problem whilst {0}. Message: {1}", "reading the template", ex.Message));
            }

            // Recipient validation happens only after both template reads succeed, so a failed
            // read leaves no object behind at all.
            if (Utilities.ValidateEmailAddress_Internal(recipient))
            {
                Recipients.Add(recipient);
            }
            From = from;
            FromName = from;
            Subject = subject;
            HTMLBodyText = HTMLBody;
            PlainTextBodyText = plainText;

        }

        /// <summary>
        /// ValidateEmailAddresses_Internal judges the whole list, so either every recipient is
        /// added or none is.
        /// </summary>
        public MandrillEmail(List<Recipient> recipients,
                            string from,
                            string subject,
                            string body)
        {
            MandrillEmailType = Constants.MandrillEmailType.Normal;
            SetDefaultValues();
            if (Utilities.ValidateEmailAddresses_Internal(recipients))
            {
                Recipients.AddRange(recipients);
            }
            From = from;
            FromName = from;
            Subject = subject;
            HTMLBodyText = body;
            PlainTextBodyText = body;

        }

        public MandrillEmail(List<Recipient> recipients,
                           string from,
                           string subject,
                           string HTMLBody,
                           string plainTextBody)
        {
            MandrillEmailType = Constants.MandrillEmailType.Normal;
            SetDefaultValues();
            if (Utilities.ValidateEmailAddresses_Internal(recipients))
            {
                Recipients.AddRange(recipients);
            }
            From = from;
            FromName = from;
            Subject = subject;
            HTMLBodyText = HTMLBody;
            PlainTextBodyText = plainTextBody;
        }

        /// <summary>
        /// Works like the single-recipient Template constructor: the bodies stay null, and the
        /// content comes from mandrillTemplate when the email is sent.
        /// </summary>
        public MandrillEmail(List<Recipient> recipients,
                            string from,
                            string subject,
                            Template mandrillTemplate)
        {
            MandrillEmailType = Constants.MandrillEmailType.Template;
            SetDefaultValues();
            if (Utilities.ValidateEmailAddresses_Internal(recipients))
            {
                Recipients.AddRange(recipients);
            }
            MandrillTemplate = mandrillTemplate;
            From = from;
            FromName = from;
            Subject = subject;


        }

        /// <summary>
        /// The list form of the database-template constructor. GetTemplate is called before the
        /// list is validated.
        /// </summary>
        public MandrillEmail(List<Recipient> recipients, string from, DatabaseTemplateRequest databaseTemplateRequest)
        {
            MandrillEmailType = Constants.MandrillEmailType.Normal;
            SetDefaultValues();
            DatabaseTemplate template = databaseTemplateRequest.GetTemplate();
            if (Utilities.ValidateEmailAddresses_Internal(recipients))
            {
                Recipients.AddRange(recipients);
            }
            From = from;
            FromName = from;
            Subject = template.Subject;
            HTMLBodyText = template.HTMLMessage;
            PlainTextBodyText = template.PlainTextMessage;
        }

        /// <summary>
        /// The list form of the file/URI constructor. The same read order and error wrapping apply,
        /// and the list is added all-or-nothing after the reads.
        /// </summary>
        public MandrillEmail(List<Recipient> recipients,
                            string from,
                            string subject,
                            string templatePath_PlainText,
                            string templatePath_HTML,
                            Constants.TemplatePathType templatePathType)
        {
            MandrillEmailType = Constants.MandrillEmailType.Normal;
            SetDefaultValues();
            string plainText = "";
            string HTMLBody = "";

            try
            {
                if (templatePathType == Constants.TemplatePathType.FilePath)
                {
                    StreamReader reader = new StreamReader(templatePath_PlainText);
                    plainText = reader.ReadToEnd();
                    reader.Close();
                    reader = new StreamReader(templatePath_HTML);
                    HTMLBody = reader.ReadToEnd();
                    reader.Close();
                }

                if (templatePathType == Constants.TemplatePathType.URI)
                {
                    using (WebClient client = new WebClient())
                    {
                        var data = client.DownloadData(templatePath_HTML);
                        HTMLBody = Encoding.UTF8.GetString(data);

                        data = client.DownloadData(templatePath_PlainText);
                        plainText = Encoding.UTF8.GetString(data);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("There was a problem whilst {0}. Message: {1}", "reading the template", ex.Message));
            }

            if (Utilities.ValidateEmailAddresses_Internal(recipients))
            {
                Recipients.AddRange(recipients);
            }
            From = from;
            FromName = from;
            Subject = subject;
            HTMLBodyText = HTMLBody;
            PlainTextBodyText = plainText;

        }

        #endregion public constructors

        #region public methods

        /// <summary>
        /// Only the file path and attachment type need to be set. Send reads the file and fills in
        /// the remaining fields on this same object just before posting.
        /// </summary>
        public void AddAttachment(Attachment attachment)
        {
            Attachments.Add(attachment);
        }

        /// <summary>
        /// Uses the same validation as the constructors, and an address that fails it is dropped
        /// without an error.
        /// </summary>
        public void AddRecipient(Recipient recipient)
        {
            if (Utilities.ValidateEmailAddress_Internal(recipient))
            {
                Recipients.Add(recipient);
            }
        }

        /// <summary>
        /// Both tracking flags default to true in SetDefaultValues and are written as track_opens
        /// and track_clicks.
        /// </summary>
        public void SetTrackOpens(bool value)
        {
            TrackOpens = value;
        }

        public void SetTrackClicks(bool value)
        {
            TrackClicks = value;
        }

        /// <summary>
        /// Add a new content placeholder and its associated content
        /// </summary>
        /// <param name="emailContent">Placeholder (eg {{name}}) and the content to replace it with</param>
        public void AddContent(EmailContent emailContent)
        {
            // A Template email has no local body to edit, so the call throws instead of replacing
            // text in the null bodies.
            if (MandrillEmailType == Constants.MandrillEmailType.Template)
            {
                throw new Exception("Cannot add email contents to a Mandrill Template.");
            }

            // String.Replace swaps every occurrence, case-sensitively. For example, placeholder
            // "{{name}}" with content "Joe" turns "Hi {{name}}, {{name}}" into "Hi Joe, Joe". Once
            // replaced, the placeholder is gone, so a second call for it changes nothing.
            HTMLBodyText = HTMLBodyText.Replace(emailContent.Placeholder, emailContent.Content);
            PlainTextBodyText = PlainTextBodyText.Replace(emailContent.Placeholder, emailContent.Content);
        }

        public void AddContent(List<EmailContent> emailContents)
        {
            if (MandrillEmailType == Constants.MandrillEmailType.Template)
            {
                throw new Exception("Cannot add email contents to a Mandrill Template.");
            }

            // Entries are applied in list order, so text inserted by an earlier entry can itself
            // be matched by a later entry's placeholder.
            foreach (EmailContent emailContent in emailContents)
            {
                HTMLBodyText = HTMLBodyText.Replace(emailContent.Placeholder, emailContent.Content);
                PlainTextBodyText = PlainTextBodyText.Replace(emailContent.Placeholder, emailContent.Content);
            }
        }

        public void AddHeader(EmailHeader emailHeader)
        {
            // Utilities performs the duplicate-name check. On rejection this method throws rather
            // than ignoring the header.
            if (Utilities.ValidateNewEmailHeader(Headers, emailHeader))
            {
                Headers.Add(emailHeader);
            }
            else
            {
                throw new Exception(string.Format("There was a problem whilst {0}. Message: {1}", "adding the EmailHeader", "Header with that name has already been added."));
            }
        }

        /// <summary>
        /// Add a merge variable that will be applied to any recipients that don't have their own message
        /// </summary>
        /// <param name="globalMergeVar">Merge variable that will be applied to any recipients that don't have their own message, contained within a GlobalMergeVar object. eg. name=firstname. content="Joe". etc.</param>
        public void AddGlobalMergeVar(GlobalMergeVar globalMergeVar)
        {
            // Utilities performs the duplicate check; a rejected variable throws instead of
            // replacing the existing one.
            if (Utilities.ValidateNewGlobalMergeVar(GlobalMergeVars, globalMergeVar))
            {
                GlobalMergeVars.Add(globalMergeVar);
            }
            else
            {
                throw new Exception(string.Format("There was a problem whilst {0}. Message: {1}", "adding the GlobalMergeVar", "GlobalMergeVar with that name has already been added."));
            }
        }

        /// <summary>
        /// Add a merge variable that will be applied to any recipients that don't have their own message
        /// </summary>
        /// <param name="name">Merge variable that will be applied to any recipients that don't have their own message. eg. firstname</param>
        /// <param name="content">eg. Joe</param>
        public void AddGlobalMergeVar(string name, string content)
        {
            // Builds the object first, then runs the same duplicate check as the overload above.
            GlobalMergeVar globalMergeVar = new GlobalMergeVar(name, content);
            if (Utilities.ValidateNewGlobalMergeVar(GlobalMergeVars, globalMergeVar))
            {
                GlobalMergeVars.Add(globalMergeVar);
            }
            else
            {
                throw new Exception(string.Format("There was a problem whilst {0}. Message: {1}", "adding the GlobalMergeVar", "GlobalMergeVar with that name has already been added."));
            }
        }

        /// <summary>
        /// Remove a global merge variable, using its name (not the content, like the others)
        /// </summary>
        /// <param name="name"></param>
        public void RemoveGlobalMergeVar(string name)
        {
            // Matching is case-insensitive and removes every entry with that name; an unknown name
            // does nothing.
            GlobalMergeVars.RemoveAll(d => d.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Add a recipient-specific merge variable
        /// </summary>
        /// <param name="mergeVar">The recipient and the merge variables that will be applied to them. eg. name=firstname. content="Joe".</param>
        public void AddMergeVar(MergeVar mergeVar)
        {
            // Validation is delegated to Utilities. A rejected MergeVar throws instead of being
            // merged into an existing entry for that recipient, unlike the string overload below.
            if (Utilities.ValidateNewMergeVar(MergeVars, mergeVar))
            {
                MergeVars.Add(mergeVar);
            }
            else
            {
                throw new Exception(string.Format("There was a problem whilst {0}. Message: {1}", "adding the MergeVar", "MergeVar for that recipient has already been added."));
            }
        }

        /// <summary>
        /// Add a recipent-specific merge variable
        /// </summary>
        /// <param name="recipient">Email address of the recipient the merge variable will apply to</param>
        /// <param name="name">The merge variable name</param>
        /// <param name="content">The content that will replace the merge variable name (wherever they might appear in the email (subject, header, footer...wherever)</param>
        public void AddMergeVar(string recipient, string name, string content)
        {

            // Keeps one MergeVar per recipient address, compared case-insensitively, and appends
            // new names to it. For example, adding ("a@x", "first") and then ("A@X", "last")
            // yields one entry with two vars.
            if (MergeVars.Exists(d => d.Recipient.Equals(recipient, StringComparison.InvariantCultureIgnoreCase)))
            {
                MergeVar mergeVar = MergeVars.Find(d => d.Recipient.Equals(recipient, StringComparison.InvariantCultureIgnoreCase));

                // Variable names for one recipient are also compared case-insensitively, and a
                // repeat is rejected with an exception.
                if (mergeVar.Vars.Exists(d => d.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)))
                {
                    throw new Exception(string.Format("There was a problem whilst {0}. Message: {1}", "adding the MergeVar", "MergeVar for that recipient has already been added, please remove it before adding it again."));
                }
                mergeVar.Vars.Add(new Var(name, content));
            }
            else
            {
                List<Var> vars = new List<Var> { new Var(name, content) };
                MergeVar mergeVar = new MergeVar(recipient, vars);
                MergeVars.Add(mergeVar);
            }
        }

        /// <summary>
        /// Deletes all of the recipent-specific merge variables for this recipient (they'll be replaced with Global Merge Variables). You can use mulitiple RemoveMergeVar methods to just delete one of the name-contents pairs (see next method)
        /// </summary>
        /// <param name="recipient">Email address of the recipient the merge variables off</param>
        public void RemoveMergeVar(string recipient)
        {
            // Case-insensitive; removes every entry for that address, and an unknown address does
            // nothing.
            MergeVars.RemoveAll(d => d.Recipient.Equals(recipient, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Deletes a specific recipent-specific merge variables (name-content pair) for this recipient (it'll be replaced with a Global Merge Variables). You can use multiple RemoveMergeVar methods if there are multiple name-content pairs for this recipient
        /// </summary>
        /// <param name="recipient">Email address of the recipient the merge variables off</param>
        /// <param name="name">Name of the merge variable name (eg. If you have used *|name|* in your email content, then the name would be "name" and the content "Joe"</param>
        public void RemoveMergeVar(string recipient, string name)
        {
            if (MergeVars.Exists(d => d.Recipient.Equals(recipient, StringComparison.InvariantCultureIgnoreCase)))
            {
                MergeVar mergeVar = MergeVars.Find(d => d.Recipient.Equals(recipient, StringComparison.InvariantCultureIgnoreCase));
                // Removes every var with that name. When none remain, the whole recipient entry is
                // dropped through the overload above, so this path never leaves an entry with an
                // empty vars list.
                mergeVar.Vars.RemoveAll(d => d.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
                if (mergeVar.Vars.Count == 0)
                    RemoveMergeVar(recipient);
            }
        }

        /// <summary>
        /// Add a Google Analytics Domain to track
        /// </summary>
        /// <param name="googleAnalyticsDomain">Google analytics domain</param>
        public void AddGoogleAnalyticsDomain(string googleAnalyticsDomain)
        {
            // Duplicates are allowed, and each occurrence is written separately into
            // google_analytics_domains.
            GoogleAnalyticsDomains.Add(googleAnalyticsDomain);
        }

        /// <summary>
        /// Remove a Google Analytics Domain from the 'to be tracked' list 
        /// </summary>
        /// <param name="googleAnalyticsDomain">Google analytics domain</param>
        public void RemoveGoogleAnalyticsDomain(string googleAnalyticsDomain)
        {
            // List.Remove takes out only the first exact, case-sensitive match.
            GoogleAnalyticsDomains.Remove(googleAnalyticsDomain);
        }

        /// <summary>
        /// Set the Google Analytics Campaign to use
        /// </summary>
        /// <param name="googleAnalyticsCampaign">Google Analytics Campaign to use</param>
        public void SetGoogleAnalyticsCampaign(string googleAnalyticsCampaign)
        {
            // ToRequest writes the campaign only when this value is non-empty.
            GoogleAnalyticsCampaign = googleAnalyticsCampaign;
        }

        /// <summary>
        /// Set the name for emails from (not just the email, but the name, too). 
        /// </summary>
        /// <param name="fromName">FromName</param>
        public void SetFromName(string fromName)
        {
            // Only the display name changes; From, the address, stays as set.
            FromName = fromName;
        }

        /// <summary>
        /// Send the MandrillEmail using the API
        /// </summary>
        /// <returns>EasyEmailResponse</returns>
        public EasyEmailResponse Send()
        {
            // Counted before any work, so the outcome reports the attempted number even if the
            // request fails.
            int attemptedRecipientCount = Recipients.Count;
            int successfulRecipientCount = 0;
            int failedRecipientCount = 0;
            string rawResponse = "No raw response";
            List<EmailFailure> failures = new List<EmailFailure>();
            List<EmailSuccess> successes = new List<EmailSuccess>();

            string key;

            // The default sender is applied here rather than in the constructor, so a from
            // argument of null or "" still gets a sender at send time.
            if (string.IsNullOrEmpty(From))
            {
                From = Utilities.GetDefaultFrom();
            }

            try
            {
                // A missing setting makes AppSettings return null and ToString throw. That case
                // and an empty value both land in the catch below.
                key = ConfigurationManager.AppSettings["EE.MandrillKey"].ToString();
                if (string.IsNullOrEmpty(key))
                {
                    throw new Exception();
                }
            }
            catch
            {
                // With no key, nothing is posted. Every recipient is reported failed, and the
                // outcome is returned at once with the request-failed flag set.
                foreach (Recipient recipient in Recipients)
                {
                    failures.Add(new EmailFailure(recipient, string.Format("There was a problem whilst {0}. Message: {1}", "sending the email", "No Mandrill Key was found.")));
                }
                return Utilities.ReturnOutcome(Recipients.Count, 0, Recipients.Count, failures, true, "No Mandrill Key was found.", successes);
            }

            bool originalRequestFailed = false;

            // This loop sits outside both try blocks, so an error opening or reading an attachment
            // file propagates to the caller. Each Send rereads the files and overwrites the
            // earlier encoded content.
            foreach (Attachment attachment in Attachments)
            {
                //Encode the Attachment as Base64
                using (FileStream fileStream = new FileStream(attachment.FilePath, FileMode.Open, FileAccess.Read))
                {
                    Byte[] bytes = new Byte[fileStream.Length];
                    fileStream.Read(bytes, 0, Convert.ToInt32(fileStream.Length));
                    // InsertLineBreaks splits the base64 text every 76 characters. The CR/LF pairs
                    // become \r\n escapes when ToRequest passes the text through JsonEscape.
                    attachment.Base64Encoded = Convert.ToBase64String(bytes, Base64FormattingOptions.InsertLineBreaks);
                }

                //Add other details that will be required by Mandrill
                attachment.FileName = Path.GetFileName(attachment.FilePath);
                // Only PDF, Image and Text set a MIME type; any other value leaves MimeType as it
                // was.
                if (attachment.AttachmentType == Constants.AttachmentType.PDF)
                {
                    attachment.MimeType = "application/pdf";
                }
                else if (attachment.AttachmentType == Constants.AttachmentType.Image)
                {
                    attachment.MimeType = "image/*";
                }
                else if (attachment.AttachmentType == Constants.AttachmentType.Text)
                {
                    attachment.MimeType = "text/*";
                }
            }

            try
            {
                //Make request to Mandrill
                String request = ToRequest();
                
                string url = "https://mandrillapp.com/api/1.0/messages/send.xml";
                // Template emails go to the send-template endpoint. Both URLs request the XML
                // response format that the parsing below reads.
                if(MandrillEmailType == Constants.MandrillEmailType.Template)
                {
                    url = "https://mandrillapp.com/api/1.0/messages/send-template.xml";
                }
                
                HTTPPostHelper client = new HTTPPostHelper();
                XmlDocument response = client.HTTPPost(url, request);

                // Kept for the outcome. If the post throws, the initial "No raw response" text is
                // reported instead.
                rawResponse = response.InnerXml;

                //Check response and add failures and successes accordingly.
                foreach (XmlElement element in response["result"].GetElementsByTagName("value"))
                {
                    string email = "";
                    string status = "";
                    string _id = "";
                    string reason = "";

                    // A value element with no children leaves every field empty, so it goes down
                    // the failure paths with a blank status.
                    if (element.HasChildNodes)
                    {
                        if (element["email"] != null)
                        {
                            email = element["email"].InnerText;
                        }
                        if(element["_id"] != null)
                        {
                            _id = element["_id"].InnerText;
                        }
                        if (element["status"] != null)
                        {
                            status = element["status"].InnerText;
                        }
                        if (element["reject_reason"] != null)
                        {
                            reason = element["reject_reason"].InnerText;
                        }
                    }
                    
                    try
                    {
                        // Statuses are upper-cased before the lookup, so "sent" or "Queued" count
                        // as success. Anything else, such as "rejected" or "invalid", becomes a
                        // failure that carries that status.
                        if (GoodStatuses.Contains(status.ToUpperInvariant()))
                        {
                            // First() throws when the returned email matches no recipient, even
                            // ignoring case. The catch below then records a failure against a
                            // blank Recipient, so each entry is counted only once it is listed.
                            Recipient recipient = this.Recipients.Where(d => d.EmailAddress.Equals(email, StringComparison.InvariantCultureIgnoreCase)).First();
                            EmailSuccess success = new EmailSuccess(recipient, _id, status, reason);
                            successes.Add(success);
                            successfulRecipientCount++;
                        }
                        else
                        {
                            //send failure to failures list
                            string message = string.Format("There was a problem whilst {0}. Message Status: {1}", "sending the email", status);
                            Recipient recipient = this.Recipients.Where(d => d.EmailAddress.Equals(email, StringComparison.InvariantCultureIgnoreCase)).First();
                            EmailFailure failure = new EmailFailure(recipient, message);
                            failures.Add(failure);
                            failedRecipientCount++;
                        }

                    }
                    catch
                    {
                        failedRecipientCount++;
                        //send failure to failures list
                        string message = string.Format("There was a problem whilst {0}. Message Status: {1}", "sending the email", status);
                        // The failure keeps the status text but not the returned address, because
                        // its Recipient is built from an empty string.
                        Recipient recipient = new Recipient("");
                        EmailFailure failure = new EmailFailure(recipient, message);
                        failures.Add(failure);
                    }

                }
            }
            catch (Exception ex)
            {
                //Entire collection of attempted recipients has failed (could be for a number reasons - check error message).
                string message = ex.Message;

                try
                {
                    // When the thrown exception wraps another, the inner exception's message is
                    // reported instead of the wrapper's.
                    if (ex.InnerException != null)
                    {
                        message = ex.InnerException.Message;
                    }
                }
                catch
                {

                }

                // Overwrites any count gathered before the exception, so the outcome reports every
                // recipient as failed.
                failedRecipientCount = Recipients.Count;

                foreach (Recipient recipient in Recipients)
                {
                    
                    failures.Add(new EmailFailure(recipient, string.Format("There was a problem whilst {0}. Message: {1}", "sending the email", message)));
                }
           
                // Tells the outcome that the request as a whole failed, as opposed to failures for
                // individual recipients.
                originalRequestFailed = true;
            }

            return Utilities.ReturnOutcome(attemptedRecipientCount, 
                                        successfulRecipientCount, 
                                        failedRecipientCount, 
                                        failures, 
                                        originalRequestFailed, 
                                        rawResponse, 
                                        successes);
        }

        #endregion public methods

        #region private methods

        /// <summary>
        /// Every constructor must call this before adding recipients, because it creates the lists.
        /// The default From is applied in Send, after the constructor has set its from argument.
        /// </summary>
        private void SetDefaultValues()
        {
            Recipients = new List<Recipient>();
            Attachments = new List<Attachment>();
            Headers = new List<EmailHeader>();
            GlobalMergeVars = new List<GlobalMergeVar>();
            MergeVars = new List<MergeVar>();
            GoogleAnalyticsDomains = new List<string>();

            // Open tracking, click tracking and bulk sending all start on; only the tracking flags
            // have public setters.
            TrackOpens = true;
            TrackClicks = true;
            BulkSending = true;

            //Upper-case statuses; these are the only statuses that should be allowed - if the status is anything else, then that counts as a failure.
            GoodStatuses = new List<string> { "QUEUED", "SENT" };

        }

        /// <summary>
        /// This builds the JSON body for the messages endpoints by hand. Every string value goes
        /// through JsonEscape, and boolean values are written unquoted through
        /// Constants.fieldFormatBoolean. The key is read again here, so it must still be configured
        /// when Send calls this method.
        /// </summary>
        private String ToRequest()
        {
            StringBuilder jsonRequest = new StringBuilder();

            // Every entry is written with a trailing comma and space; fieldFormatEnd and
            // fieldFormatBooleanEnd omit the comma for the last entry of an object, and the later
            // Remove calls trim the comma left after the last item of each list.

            string key = ConfigurationManager.AppSettings["EE.MandrillKey"].ToString();

            jsonRequest.Append("{ ");
            // The key is written as the first member of the top-level object, and the message
            // object follows.
            jsonRequest.AppendFormat(Constants.fieldFormat, "key", JsonEscape(key));

            if (MandrillEmailType == Constants.MandrillEmailType.Template)
            {
                // template_name and template_content go at the top level beside the key, not
                // inside message.
                jsonRequest.AppendFormat(Constants.fieldFormat, "template_name", JsonEscape(MandrillTemplate.Name));
                
                jsonRequest.Append("    \"template_content\": [ ");
                // With no contents the array is written empty; otherwise the comma after the final
                // "}" is trimmed.
                if (MandrillTemplate.TemplateContents.Count > 0)
                {
                    foreach (TemplateContent content in MandrillTemplate.TemplateContents)
                    {
                        jsonRequest.Append("{");
                        jsonRequest.AppendFormat(Constants.fieldFormat, "name", JsonEscape(content.Name));
                        jsonRequest.AppendFormat(Constants.fieldFormatEnd, "content", JsonEscape(content.Content));
                        jsonRequest.Append("},");
                    }
                    jsonRequest.Remove(jsonRequest.Length - 1, 1);
                }
                jsonRequest.Append("  ],");
            }

            jsonRequest.Append("\"message\": { ");

            // For Template emails the two body fields are null and are written as empty strings.
            jsonRequest.AppendFormat(Constants.fieldFormat, "html", JsonEscape(HTMLBodyText));
            jsonRequest.AppendFormat(Constants.fieldFormat, "text", JsonEscape(PlainTextBodyText));
            jsonRequest.AppendFormat(Constants.fieldFormat, "subject", JsonEscape(Subject));
            jsonRequest.AppendFormat(Constants.fieldFormat, "from_email", JsonEscape(From));
            jsonRequest.AppendFormat(Constants.fieldFormat, "from_name", JsonEscape(FromName));

            jsonRequest.Append(" \"to\": [  ");

            foreach (Recipient recipient in Recipients)
            {
                jsonRequest.Append("{");

                jsonRequest.AppendFormat(Constants.fieldFormat, "email", JsonEscape(recipient.EmailAddress));

                // A recipient without a display name gets no name field; every entry is closed
                // with "},".
                if (!string.IsNullOrEmpty(recipient.DisplayName))
                {
                    jsonRequest.AppendFormat(Constants.fieldFormat, "name", JsonEscape(recipient.DisplayName));
                }

                jsonRequest.AppendFormat(Constants.fieldFormatEnd, "type", "to");

                jsonRequest.Append("},");
            }

            // Drops the comma after the last recipient. With an empty list it instead removes one
            // space from the opening "[  ", which still leaves a valid empty array.
            jsonRequest.Remove(jsonRequest.Length - 1, 1);

            jsonRequest.Append("  ], ");

            // The headers object is written only when headers exist.
            if (Headers.Count > 0)
            {
                jsonRequest.Append("\"headers\": { ");

                foreach (EmailHeader emailHeader in Headers)
                {
                    // Header names are escaped as well as values, because they become JSON keys.
                    jsonRequest.AppendFormat(Constants.fieldFormat, JsonEscape(emailHeader.Name), JsonEscape(emailHeader.Content));
                }

                // Removes the last header's trailing comma and space so that the object closes
                // cleanly.
                jsonRequest.Remove(jsonRequest.Length - 2, 2);
                jsonRequest.Append(" }, ");

            }

            // bool.ToString gives "True" or "False"; lowering it yields the JSON literals true and
            // false.
            jsonRequest.AppendFormat(Constants.fieldFormatBoolean, "track_opens", TrackOpens.ToString().ToLower());
            jsonRequest.AppendFormat(Constants.fieldFormatBoolean, "track_clicks", TrackClicks.ToString().ToLower());
            jsonRequest.AppendFormat(Constants.fieldFormatBoolean, "auto_text", "true");
            jsonRequest.AppendFormat(Constants.fieldFormatBoolean, "url_strip_qs", "true");

            if (BulkSending)
            {
                jsonRequest.AppendFormat(Constants.fieldFormatBoolean, "preserve_recipients", "false");
            }
            else
            {
                jsonRequest.AppendFormat(Constants.fieldFormatBoolean, "preserve_recipients", "true");
            }

            //Handle merge vars
            if (GlobalMergeVars.Count == 0 && MergeVars.Count == 0)
            {
                jsonRequest.AppendFormat(Constants.fieldFormatBoolean, "merge", "false");
            }
            else
            {
                jsonRequest.AppendFormat(Constants.fieldFormatBoolean, "merge", "true");

                if (GlobalMergeVars.Count > 0)
                {
                    jsonRequest.Append("    \"global_merge_vars\": [ ");
                    foreach (GlobalMergeVar globalMergeVar in GlobalMergeVars)
                    {
                        jsonRequest.Append("{");
                        jsonRequest.AppendFormat(Constants.fieldFormat, "name", JsonEscape(globalMergeVar.Name));
                        jsonRequest.AppendFormat(Constants.fieldFormatEnd, "content", JsonEscape(globalMergeVar.Content));
                        jsonRequest.Append("},");
                    }
                    jsonRequest.Remove(jsonRequest.Length - 1, 1);
                    jsonRequest.Append("  ],");
                }

                if (MergeVars.Count > 0)
                {
                    jsonRequest.Append("    \"merge_vars\": [ ");
                    foreach (MergeVar mergeVar in MergeVars)
                    {
                        jsonRequest.Append("{");

                        jsonRequest.AppendFormat(Constants.fieldFormat, "rcpt", JsonEscape(mergeVar.Recipient));
                        jsonRequest.Append("\"vars\": [");
                        foreach (Var var in mergeVar.Vars)
                        {
                            jsonRequest.Append("{");
                            jsonRequest.AppendFormat(Constants.fieldFormat, "name", JsonEscape(var.Name));
                            jsonRequest.AppendFormat(Constants.fieldFormatEnd, "content", JsonEscape(var.Content));
                            jsonRequest.Append("},");
                        }

                        // A recipient with no vars has no trailing comma to remove, so it is
                        // written as "vars": [].
                        if (mergeVar.Vars.Count > 0)
                        {
                            jsonRequest.Remove(jsonRequest.Length - 1, 1);
                        }
                        jsonRequest.Append("]},");
                    }

                    if(MergeVars.Count > 0)
                    {
                        jsonRequest.Remove(jsonRequest.Length-1, 1);
                    }
                    jsonRequest.Append("  ],");
                }
                
            }


            if (GoogleAnalyticsDomains.Count > 0)
            {
                jsonRequest.Append("\"google_analytics_domains\": [ ");
                foreach (string domain in GoogleAnalyticsDomains)
                {
                    jsonRequest.Append("\"");
                    jsonRequest.Append(JsonEscape(domain));
                    jsonRequest.Append("\",");
                }
                // Drops the comma after the last quoted domain before the array closes.
                jsonRequest.Remove(jsonRequest.Length - 1, 1);
                jsonRequest.Append(" ], ");
            }

            if (!string.IsNullOrEmpty(GoogleAnalyticsCampaign))
            {
                jsonRequest.AppendFormat(Constants.fieldFormat, "google_analytics_campaign", JsonEscape(GoogleAnalyticsCampaign));
            }

            // Attachments are written last in message. They use MimeType, FileName and
            // Base64Encoded as Send filled them; a null value is written as empty.
            if (Attachments.Count > 0)
            {
                jsonRequest.Append("\"attachments\": [");

                foreach (Attachment attachment in Attachments)
                {
                    jsonRequest.Append("{");

                    jsonRequest.AppendFormat(Constants.fieldFormat, "type", JsonEscape(attachment.MimeType));
                    jsonRequest.AppendFormat(Constants.fieldFormat, "name", JsonEscape(attachment.FileName));
                    jsonRequest.AppendFormat(Constants.fieldFormatEnd, "content", JsonEscape(attachment.Base64Encoded));

                    jsonRequest.Append("},");
                }

                jsonRequest.Remove(jsonRequest.Length - 1, 1);

                jsonRequest.Append("]");
            }
            else
            {
                // Without attachments the text can end in "," from a closed list or ", " from a
                // field. This removes one character, and the check below removes a comma if one is
                // then last. For example, a trailing ", " loses its space here and its comma
                // below.
                jsonRequest.Remove(jsonRequest.Length - 1, 1);
            }

            // After the attachments array the text ends in "]", so nothing is removed.
            if (jsonRequest[jsonRequest.Length - 1] == ',')
            {
                jsonRequest.Remove(jsonRequest.Length - 1, 1);
            }

            // Closes message. async is then written at the top level as the object's last entry.
            jsonRequest.Append("}, ");

            jsonRequest.AppendFormat(Constants.fieldFormatBooleanEnd, "async", "true");

            jsonRequest.Append(" }");

            return jsonRequest.ToString();
        }

        /// <summary>
        /// A null value returns null, which the callers' String.Format writes as empty text.
        /// </summary>
        private static string JsonEscape(string value)
        {
            if (value == null)
            {
                return null;
            }

            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    // Escaping quotes and backslashes stops a value from closing its JSON string
                    // early; for example, a"b becomes a\"b.
                    case '"': escaped.Append("\\\""); break;
                    case '\\': escaped.Append("\\\\"); break;
                    case '\n': escaped.Append("\\n"); break;
                    case '\r': escaped.Append("\\r"); break;
                    case '\t': escaped.Append("\\t"); break;
                    case '\b': escaped.Append("\\b"); break;
                    case '\f': escaped.Append("\\f"); break;
                    default:
                        if (c < ' ' || c == '\u2028' || c == '\u2029')
                        {
                            escaped.AppendFormat("\\u{0:x4}", (int)c);
                        }
                        else
                        {
                            escaped.Append(c);
                        }
                        break;
                }
            }
            return escaped.ToString();
        }

        #endregion private methods
    }
}
