/*
 * Runs each way the library sends mail, one after another. It sends a Mandrill email built from
 * template files, then creates, publishes, uses and deletes a stored Mandrill template. It then
 * sends Mandrill and SMTP emails from a database template, and finally a plain SMTP email. Print
 * writes each response's message, successes and failures and hands the response back. That lets
 * the welcome email's first sent id be looked up at the end, after the account's send counts are
 * printed.
 */
using System;
using System.Collections.Generic;
using EasyEmailForMandrill;
using EasyEmailForMandrill.MandrillAccount;
using EasyEmailForMandrill.MandrillTemplate;
using EasyEmailForMandrill.ManagingTemplates;
using EasyEmailForMandrill.Messages;

namespace Example
{
    static class Program
    {
        static void Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;

            // A Mandrill email whose bodies come from two template files, with an attachment and a merge var.
            var welcome = new MandrillEmail(new Recipient("ann@example.com", "Ann"), "shop@example.com", "Welcome",
                folder + "welcome.txt", folder + "welcome.html", Constants.TemplatePathType.FilePath);
            // Each EmailContent pairs a placeholder text with its value; here {{name}} stands for
            // Ann.
            welcome.AddContent(new EmailContent("{{name}}", "Ann"));
            welcome.AddGlobalMergeVar("SHOP", "The Example Shop");
            welcome.AddAttachment(new Attachment(folder + "welcome.txt", Constants.AttachmentType.Text));
            // The response is kept because the id of its first successful send is looked up at the
            // end.
            EasyEmailResponse first = Print("Mandrill, template files", welcome.Send());

            // A stored Mandrill template, created, published and sent with.
            TemplateFunctions.CreateTemplate("example-newsletter", "news@example.com", "News", "Our news", "<div mc:edit=\"main\"></div>", "News", false, new List<string> { "example" });
            Console.WriteLine("Published template at " + TemplateFunctions.PublishTemplate("example-newsletter").PublishedDate);
            var template = new Template("example-newsletter", new List<TemplateContent> { new TemplateContent("main", "This month's news") });
            Print("Mandrill, stored template", new MandrillEmail(new Recipient("bob@example.com"), "news@example.com", "Our news", template).Send());
            // Deleting the template after use leaves its name free for the next run.
            TemplateFunctions.DeleteTemplate("example-newsletter");

            // A Mandrill email and an SMTP email from the database template labelled order-shipped.
            var shipped = new MandrillEmail(new Recipient("carol@example.com"), "shop@example.com", new DatabaseTemplateRequest("order-shipped"));
            shipped.AddContent(new EmailContent("{{order}}", "1001"));
            Print("Mandrill, database template", shipped.Send());
            // The SMTP copy names the database template by the number 1, while the Mandrill one
            // names it by its label.
            var shippedSmtp = new SMTPEmail("carol@example.com", "shop@example.com", new DatabaseTemplateRequest(1));
            shippedSmtp.AddContent(new EmailContent("{{order}}", "1001"));
            Print("SMTP, database template", shippedSmtp.Send());

            // A plain SMTP email.
            var note = new SMTPEmail("dave@example.com", null, "A note", "<p>Just a note.</p>", "Just a note.");
            note.AddCC("erin@example.com");
            Print("SMTP", note.Send());

            var account = new AccountInformation();
            Console.WriteLine("Account {0}: {1} sent today, {2} sent in all", account.UserName, account.TodaySendSummary.Sent, account.AllTimeSendSummary.Sent);
            // Indexing the first entry of EmailSent needs the welcome send to have succeeded for
            // at least one recipient.
            var info = new GetEmailInformation(first.EmailSent[0].ID).SentEmailInformation;
            Console.WriteLine("Message {0}: to {1}, subject \"{2}\", state {3}", info.ID, info.Email, info.Subject, info.State);
        }

        /// <summary>
        /// Hands back the response it was given, so a caller can print it and keep it in one call.
        /// </summary>
        static EasyEmailResponse Print(string title, EasyEmailResponse response)
        {
            Console.WriteLine("{0}: {1}", title, response.Message);
            foreach (EmailSuccess sent in response.EmailSent)
            {
                Console.WriteLine("  sent to {0}, id {1}", sent.Recipient.EmailAddress, sent.ID);
            }
            foreach (EmailFailure failure in response.EmailFailures)
            {
                Console.WriteLine("  failed for {0}: {1}", failure.Recipient.EmailAddress, failure.Reason);
            }
            return response;
        }
    }
}
