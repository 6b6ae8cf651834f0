/*
 * Holds details of one template as settable properties: name, slug and labels, message fields, a
 * Publish-prefixed counterpart of the name and each message field, and three dates.
 */
using System.Collections.Generic;

namespace EasyEmailForMandrill.MandrillTemplate
{
    public class TemplateInformation
    {
        public string TemplateSlug { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Labels starts null, as nothing here creates the list.
        /// </summary>
        public List<string> Labels { get; set; }

        public string Code { get; set; }

        public string Subject { get; set; }

        public string FromEmail { get; set; }

        public string FromName { get; set; }

        public string Text { get; set; }

        public string PublishName { get; set; }

        public string PublishCode { get; set; }

        public string PublishSubject { get; set; }

        public string PublishFromEmail { get; set; }

        public string PublishFromName { get; set; }

        public string PublishText { get; set; }

        /// <summary>
        /// Dates are plain strings, so no format is checked.
        /// </summary>
        public string PublishedDate { get; set; }

        public string CreatedDate { get; set; }

        public string UpdatedDate { get; set; }
    }
}
