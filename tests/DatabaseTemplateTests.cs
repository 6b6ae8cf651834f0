/*
 * Builds Mandrill and SMTP emails from each kind of database template request and checks the
 * subject, HTML and text that reach the receiving server. It also checks that a lookup in a table
 * that does not exist fails while the email is being constructed. The shared Requests list pairs a
 * factory for each request with its expected fields, and both send tests walk it in the same
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EasyEmailForMandrill;
using MimeKit;
using Xunit;

namespace Tests
{
    public class DatabaseTemplateTests
    {
        /// <summary>
        /// "News " is 5 characters repeated 3000 times, plus the 11 characters of the div tags,
        /// giving 15,011 characters. The raw-SQL row's HTML column therefore carries a long body
        /// that must arrive unchanged.
        /// </summary>
        static readonly string LongNewsletter = "<div>" + string.Concat(Enumerable.Repeat("News ", 3000)) + "</div>";

        /// <summary>
        /// Each kind of request, with the subject, HTML and text that its row holds.
        /// </summary>
        static IEnumerable<Tuple<Func<DatabaseTemplateRequest>, string[]>> Requests()
        {
            // The expected subject still reads "{{name}}" after the {{name}} content is added, so
            // the tests expect content replacement to touch the bodies but not the subject.
            yield return Tuple.Create<Func<DatabaseTemplateRequest>, string[]>(() => new DatabaseTemplateRequest(1), new[] { "Welcome {{name}}", "<h1>Welcome Ann</h1>", "Welcome Ann" });
            yield return Tuple.Create<Func<DatabaseTemplateRequest>, string[]>(() => new DatabaseTemplateRequest("receipt"), new[] { "Your receipt", "<p>Receipt \"42\" for O'Neil</p>", "Receipt 42" });
            yield return Tuple.Create<Func<DatabaseTemplateRequest>, string[]>(() => new DatabaseTemplateRequest(1, "CustomerTemplates"), new[] { "Reminder", "<p>Reminder</p>", "Reminder text" });
            yield return Tuple.Create<Func<DatabaseTemplateRequest>, string[]>(() => new DatabaseTemplateRequest("reminder", "CustomerTemplates"), new[] { "Reminder", "<p>Reminder</p>", "Reminder text" });
            // The raw-SQL form names its HTML, text and subject columns in that order, and they
            // need not match the column order of the select.
            yield return Tuple.Create<Func<DatabaseTemplateRequest>, string[]>(() => new DatabaseTemplateRequest("select Title, Html, Txt from Newsletters where Issue = 3", "Html", "Txt", "Title"), new[] { "Issue 3", LongNewsletter, "Issue three" });
        }

        public DatabaseTemplateTests()
        {
            // Reading a field of Servers runs its static initializer, which starts the Mandrill,
            // SQL and SMTP servers before any test here uses them.
            GC.KeepAlive(Servers.SqlServer);
        }

        [Fact]
        public void MandrillEmail_FromEachKindOfDatabaseTemplate()
        {
            foreach (var request in Requests())
            {
                // Item1 is called on each pass, so every email gets a fresh request object.
                var email = new MandrillEmail(new Recipient("ann@example.com"), "shop@example.com", request.Item1());
                email.AddContent(new EmailContent("{{name}}", "Ann"));

                EasyEmailResponse response = email.Send();

                Dictionary<string, object> message = Servers.Arrived(response);
                // The three values are compared as a sequence, in the same subject, HTML, text
                // order as the expected array.
                Assert.Equal(request.Item2, new[] { message["subject"], message["html"], message["text"] });
            }
        }

        [Fact]
        public void SMTPEmail_FromEachKindOfDatabaseTemplate()
        {
            foreach (var request in Requests())
            {
                // The class constructor does not clear the maildir, so it is emptied on each pass
                // to leave exactly one mail for the Single() below.
                Servers.ClearMail();
                var email = new SMTPEmail("ann@example.com", "shop@example.com", request.Item1());
                email.AddContent(new EmailContent("{{name}}", "Ann"));

                email.Send();

                MimeMessage mail = Servers.ReceivedMail().Single();
                // TrimEnd ignores any trailing line break added after each body in transit.
                Assert.Equal(request.Item2, new[] { mail.Subject, mail.HtmlBody.TrimEnd(), mail.TextBody.TrimEnd() });
            }
        }

        [Fact]
        public void MissingTable_Throws()
        {
            // The lookup runs inside the constructor, so the exception is thrown before Send is
            // ever called.
            var error = Assert.Throws<Exception>(() => new MandrillEmail(new Recipient("ann@example.com"), "shop@example.com", new DatabaseTemplateRequest(1, "NoSuchTable")));

            Assert.StartsWith("There was a problem whilst getting the email template from the database. Message : ", error.Message);
            // The database's own error text is appended after the fixed prefix.
            Assert.Contains("no such table: NoSuchTable", error.Message);
        }
    }
}
