/*
 * Performs template operations against the Mandrill API: create, update, delete, fetch and
 * publish. Each public method hand-builds a JSON request body, takes the API key from the
 * EE.MandrillKey app setting, and passes every string value through JsonEscape. The body is posted
 * with HTTPPostHelper to an endpoint ending in .xml, and the returned XmlDocument goes to
 * TemplateInformationFromXML. That helper either throws on an error response or maps the result
 * element onto a TemplateInformation. The class holds no state, so calls can be made in any order.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using EasyEmailForMandrill.MandrillTemplate;
using System.Xml;

namespace EasyEmailForMandrill.ManagingTemplates
{
    public static class TemplateFunctions
    {
        #region Public Methods

        /// <summary>
        /// Creates a Mandrill Template
        /// </summary>
        public static TemplateInformation CreateTemplate(string templateName, string fromEmail, string fromName, string subject, string HTMLContent, string textContent, bool publish, List<string> labels)
        {

            // The JSON object is assembled by appending formatted fields in sequence. The labels
            // array is appended last without the field format, so it has to stay the final member
            // before the closing brace.
            StringBuilder bodyContent = new StringBuilder();
            bodyContent.Append("{ ");
            // The EE.MandrillKey setting must exist, because calling ToString on a missing (null)
            // setting throws a NullReferenceException before any request is sent.
            bodyContent.AppendFormat(Constants.fieldFormat, "key", JsonEscape(ConfigurationManager.AppSettings["EE.MandrillKey"].ToString()));
            bodyContent.AppendFormat(Constants.fieldFormat, "name", JsonEscape(templateName));
            bodyContent.AppendFormat(Constants.fieldFormat, "from_email", JsonEscape(fromEmail));
            bodyContent.AppendFormat(Constants.fieldFormat, "from_name", JsonEscape(fromName));
            bodyContent.AppendFormat(Constants.fieldFormat, "subject", JsonEscape(subject));
            bodyContent.AppendFormat(Constants.fieldFormat, "code", JsonEscape(HTMLContent));
            bodyContent.AppendFormat(Constants.fieldFormat, "text", JsonEscape(textContent));
            // Boolean.ToString gives "True" or "False", so it is lower-cased to form a valid JSON
            // literal.
            bodyContent.AppendFormat(Constants.fieldFormatBoolean, "publish", publish.ToString().ToLower());

            // A null or empty labels list leaves labelStr empty, which produces "labels": [] in
            // the body.
            string labelStr = "";
            if (labels != null)
            {
                if (labels.Count > 0)
                {
                    foreach (string label in labels)
                    {
                        labelStr += string.Format("\"{0}\",", JsonEscape(label));
                    }
                    // Each label was written with a trailing comma, so the last one is cut off
                    // here. For example, ["a","b"] builds "a","b", and this step trims it to
                    // "a","b" before it goes inside the brackets.
                    labelStr = labelStr.Remove(labelStr.Length - 1);
                }
            }

            bodyContent.AppendFormat(" \"labels\": [{0}]", labelStr);


            bodyContent.Append("} ");


            string sendPath = "https://mandrillapp.com/api/1.0/templates/add.xml";

            HTTPPostHelper httpPostEmail = new HTTPPostHelper();

            // The whole JSON text is sent as the POST body, and the reply is expected to parse as
            // XML because the .xml endpoint is used.
            XmlDocument results = httpPostEmail.HTTPPost(sendPath, bodyContent.ToString());


            return TemplateInformationFromXML(results);
        }

        /// <summary>
        /// Updates a Mandrill template
        /// </summary>
        public static TemplateInformation UpdateTemplate(string templateName, string fromEmail, string fromName, string subject, string HTMLContent, string textContent, bool publish, List<string> labels)
        {

            // Builds the same fields as CreateTemplate, including labels and publish. Only the
            // endpoint differs, so any change to the field list should be made in both methods.
            StringBuilder bodyContent = new StringBuilder();
            bodyContent.Append("{ ");
            bodyContent.AppendFormat(Constants.fieldFormat, "key", JsonEscape(ConfigurationManager.AppSettings["EE.MandrillKey"].ToString()));
            bodyContent.AppendFormat(Constants.fieldFormat, "name", JsonEscape(templateName));
            bodyContent.AppendFormat(Constants.fieldFormat, "from_email", JsonEscape(fromEmail));
            bodyContent.AppendFormat(Constants.fieldFormat, "from_name", JsonEscape(fromName));
            bodyContent.AppendFormat(Constants.fieldFormat, "subject", JsonEscape(subject));
            bodyContent.AppendFormat(Constants.fieldFormat, "code", JsonEscape(HTMLContent));
            bodyContent.AppendFormat(Constants.fieldFormat, "text", JsonEscape(textContent));
            bodyContent.AppendFormat(Constants.fieldFormatBoolean, "publish", publish.ToString().ToLower());

            string labelStr = "";
            if (labels != null)
            {
                if (labels.Count > 0)
                {
                    foreach (string label in labels)
                    {
                        labelStr += string.Format("\"{0}\",", JsonEscape(label));
                    }
                    labelStr = labelStr.Remove(labelStr.Length - 1);
                }
            }

            bodyContent.AppendFormat(" \"labels\": [{0}]", labelStr);


            bodyContent.Append("} ");


            string sendPath = "https://mandrillapp.com/api/1.0/templates/update.xml";

            HTTPPostHelper httpPostEmail = new HTTPPostHelper();

            XmlDocument results = httpPostEmail.HTTPPost(sendPath, bodyContent.ToString());


            return TemplateInformationFromXML(results);
        }

        /// <summary>
        /// Deletes a mandrill template
        /// </summary>
        public static TemplateInformation DeleteTemplate(string templateName)
        {
            StringBuilder bodyContent = new StringBuilder();
            bodyContent.Append("{ ");
            bodyContent.AppendFormat(Constants.fieldFormat, "key", JsonEscape(ConfigurationManager.AppSettings["EE.MandrillKey"].ToString()));
            // The name is written with fieldFormatEnd instead of fieldFormat, because it is the
            // last member before the closing brace.
            bodyContent.AppendFormat(Constants.fieldFormatEnd, "name", JsonEscape(templateName));
            bodyContent.Append("} ");

            // The delete response is parsed with the same mapper, so it must carry a full result
            // element just like info and publish.
            string sendPath = "https://mandrillapp.com/api/1.0/templates/delete.xml";
            HTTPPostHelper httpPostEmail = new HTTPPostHelper();
            XmlDocument results = httpPostEmail.HTTPPost(sendPath, bodyContent.ToString());


            return TemplateInformationFromXML(results);
        }

        /// <summary>
        /// Gets the details of a mandrill template
        /// </summary>
        public static TemplateInformation GetTemplate(string templateName)
        {
            StringBuilder bodyContent = new StringBuilder();
            bodyContent.Append("{ ");
            bodyContent.AppendFormat(Constants.fieldFormat, "key", JsonEscape(ConfigurationManager.AppSettings["EE.MandrillKey"].ToString()));
            bodyContent.AppendFormat(Constants.fieldFormatEnd, "name", JsonEscape(templateName));
            bodyContent.Append("} ");

            string sendPath = "https://mandrillapp.com/api/1.0/templates/info.xml";
            HTTPPostHelper httpPostEmail = new HTTPPostHelper();
            XmlDocument results = httpPostEmail.HTTPPost(sendPath, bodyContent.ToString());


            return TemplateInformationFromXML(results);
        }

        /// <summary>
        /// Publishes a Mandrill template
        /// </summary>
        public static TemplateInformation PublishTemplate(string templateName)
        {
            StringBuilder bodyContent = new StringBuilder();
            bodyContent.Append("{ ");
            bodyContent.AppendFormat(Constants.fieldFormat, "key", JsonEscape(ConfigurationManager.AppSettings["EE.MandrillKey"].ToString()));
            bodyContent.AppendFormat(Constants.fieldFormatEnd, "name", JsonEscape(templateName));
            bodyContent.Append("} ");

            string sendPath = "https://mandrillapp.com/api/1.0/templates/publish.xml";
            HTTPPostHelper httpPostEmail = new HTTPPostHelper();
            XmlDocument results = httpPostEmail.HTTPPost(sendPath, bodyContent.ToString());


            return TemplateInformationFromXML(results);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Converts Mandrill returned XML to TemplateInformation
        /// </summary>
        private static TemplateInformation TemplateInformationFromXML(XmlDocument rawXMLData)
        {
            string errorMessage = "";

            // The root element is compared case-insensitively with "error". When it matches, the
            // name, code and message children are read; each must be present, or indexing into
            // them throws a NullReferenceException instead of the descriptive exception.
            if (rawXMLData.DocumentElement.Name.Equals("error", StringComparison.InvariantCultureIgnoreCase))
            {
                errorMessage = string.Format("Mandrill returned an error. Name: {0} Code: {1} Message: {2}", rawXMLData["error"]["name"].InnerText, rawXMLData["error"]["code"].InnerText, rawXMLData["error"]["message"].InnerText);
                throw new Exception(errorMessage);

            }
            else
            {
                TemplateInformation results = new TemplateInformation();

                // Each field below indexes a direct child of result. Every child except labels
                // must exist, because a missing one yields null and InnerText then throws.
                XmlElement resultsElement = rawXMLData["result"];

                results.TemplateSlug = resultsElement["slug"].InnerText;
                results.Name = resultsElement["name"].InnerText;

                results.Labels = new List<string>();
                // Labels are optional: without a labels element the list stays empty rather than
                // null.
                if (resultsElement["labels"] != null)
                {
                    // Collects every descendant element named value under labels, in document
                    // order, and keeps only its text.
                    foreach (XmlElement labelElement in resultsElement["labels"].GetElementsByTagName("value"))
                    {
                        results.Labels.Add(labelElement.InnerText);
                    }
                }

                results.Code = resultsElement["code"].InnerText;
                results.Subject = resultsElement["subject"].InnerText;
                results.FromEmail = resultsElement["from_email"].InnerText;
                results.FromName = resultsElement["from_name"].InnerText;
                results.Text = resultsElement["text"].InnerText;

                // The publish_ fields are copied separately from the draft fields above, so
                // callers can compare the draft content with the published content.
                results.PublishName = resultsElement["publish_name"].InnerText;
                results.PublishCode = resultsElement["publish_code"].InnerText;
                results.PublishSubject = resultsElement["publish_subject"].InnerText;
                results.PublishFromEmail = resultsElement["publish_from_email"].InnerText;
                results.PublishFromName = resultsElement["publish_from_name"].InnerText;
                results.PublishText = resultsElement["publish_text"].InnerText;

                // Timestamps are kept as the raw response text, with no date parsing, so an empty
                // or unusual format passes through unchanged.
                results.PublishedDate = resultsElement["published_at"].InnerText;
                results.CreatedDate = resultsElement["created_at"].InnerText;
                results.UpdatedDate = resultsElement["updated_at"].InnerText;

                return results;

            }
        }

        /// <summary>
        /// Escapes a value for use inside a JSON string literal
        /// </summary>
        private static string JsonEscape(string value)
        {
            // A null input becomes an empty string, so a null argument is sent as "" rather than
            // as JSON null.
            if (value == null)
            {
                return "";
            }

            // The capacity is preset to the input length, since most characters are copied
            // one-for-one.
            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    // Quote and backslash are the only characters escaped with a single backslash;
                    // all other printable characters, including non-ASCII, are copied unchanged.
                    case '"': escaped.Append("\\\""); break;
                    case '\\': escaped.Append("\\\\"); break;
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

        #endregion
    }
}
