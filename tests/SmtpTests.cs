/*
 * Sends SMTPEmail messages to a local SMTP server that stores each mail in a maildir, then reads
 * the stored mails back with MimeKit. The class constructor empties the maildir before each test,
 * so every test sees only its own mail. The server's X-RcptTo header exposes the envelope
 * recipients, including BCC addresses that never appear in the message headers. The no-server case
 * runs in a separate AppDomain whose config points SMTP at a port where nothing listens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EasyEmailForMandrill;
using MimeKit;
using Xunit;

namespace Tests
{
    public class SmtpTests
    {
        public SmtpTests()
        {
            // Reading a field of Servers also starts the servers on first use, and clearing the
            // maildir makes the Single() checks in each test count only that test's mail.
            Servers.ClearMail();
        }


        [Fact]
        public void Send_WithBody_ArrivesAtTheServer()
        {
            // With a single body string, the same text is sent as both the plain and the HTML
            // view, including its non-ASCII characters.
            EasyEmailResponse response = new SMTPEmail("to@example.com", "from@example.com", "Hello", "Plain body, crème brûlée").Send();

            Assert.False(response.Errored);
            Assert.Equal("Out of 1 emails to be sent 1 were sent and 0 failed.", response.Message);
            MimeMessage mail = Servers.ReceivedMail().Single();
            Assert.Equal("Hello", mail.Subject);
            Assert.Equal("from@example.com", mail.From.Mailboxes.Single().Address);
            Assert.Equal("to@example.com", mail.To.Mailboxes.Single().Address);
            // TrimEnd ignores a trailing line break after the decoded body.
            Assert.Equal("Plain body, crème brûlée", mail.TextBody.TrimEnd());
            Assert.Equal("Plain body, crème brûlée", mail.HtmlBody.TrimEnd());
        }

        [Fact]
        public void Send_WithEveryOption_ArrivesWithEveryPart()
        {
            // The temp file is named GUID + "report.txt", so the attachment's file name is
            // compared through GetFileName.
            string attachment = Servers.TempFile("report.txt", "line one\nline two");
            var email = new SMTPEmail("to@example.com", "from@example.com", "Options", "<p>Hi {{name}}</p>", "Hi {{name}}");
            email.AddCC("cc@example.com");
            email.AddBCC("bcc@example.com");
            email.AddReplyTo("reply@example.com");
            email.SetPriority(Constants.EmailPriority.High);
            email.AddHeader(new EmailHeader("X-Campaign", "spring"));
            // A second header whose name differs only in case is rejected, even on the SMTP email.
            Assert.Throws<Exception>(() => email.AddHeader(new EmailHeader("x-campaign", "again")));
            email.AddAttachment(attachment);
            email.AddContent(new EmailContent("{{name}}", "Ann"));

            Assert.Equal(1, email.Send().NumberOfEmailsSent);

            MimeMessage mail = Servers.ReceivedMail().Single();
            // The server records the envelope recipients in X-RcptTo. The BCC address is there
            // even though the message has no Bcc header, as checked next.
            Assert.Equal("to@example.com, cc@example.com, bcc@example.com", mail.Headers["X-RcptTo"]);
            Assert.Equal("cc@example.com", mail.Cc.Mailboxes.Single().Address);
            Assert.Empty(mail.Bcc);
            Assert.Equal("reply@example.com", mail.ReplyTo.Mailboxes.Single().Address);
            // The High priority shows up in the parsed message as MessagePriority.Urgent.
            Assert.Equal(MessagePriority.Urgent, mail.Priority);
            Assert.Equal("spring", mail.Headers["X-Campaign"]);
            // Mono writes the two views of a mail with attachments outside the MIME structure, so they are
            // looked for in the raw text.
            string raw = File.ReadAllText(Servers.MailFiles().Single());
            // The leading "\n" requires each view to start on its own line in the raw file.
            Assert.Contains("\n<p>Hi Ann</p>", raw);
            Assert.Contains("\nHi Ann", raw);
            // The cast assumes the only attachment is a single MIME part whose content can be
            // decoded.
            var part = (MimePart)mail.Attachments.Single();
            Assert.Equal(Path.GetFileName(attachment), part.FileName);
            var content = new MemoryStream();
            part.Content.DecodeTo(content);
            Assert.Equal("line one\nline two", Encoding.UTF8.GetString(content.ToArray()));
        }

        [Fact]
        public void Send_ToAList_SendsOneMailEach_FromTheDefaultSender_AndOneCopyToCCAndBCC()
        {
            // A null sender falls back to the configured default, and AddRecipient adds a third To
            // address.
            var email = new SMTPEmail(new List<string> { "a@example.com", "b@example.com" }, null, "List", "<b>Hi</b>", "Hi");
            email.AddRecipient("c@example.com");
            email.AddCC("cc@example.com");
            email.AddBCC("bcc@example.com");

            EasyEmailResponse response = email.Send();

            // One mail is sent per To address, giving 3, and each mail carries exactly one To.
            Assert.Equal(3, response.NumberOfEmailsSent);
            Assert.True(response.AllEmailsSent);
            List<MimeMessage> mails = Servers.ReceivedMail();
            Assert.Equal(new[] { "a@example.com", "b@example.com", "c@example.com" }, mails.Select(m => m.To.Mailboxes.Single().Address).OrderBy(a => a));
            Assert.All(mails, m => Assert.Equal("default@example.com", m.From.Mailboxes.Single().Address));
            // Across the three envelopes there are exactly 5 addresses in total. So CC and BCC
            // each appear on only one of the mails, not on all three.
            Assert.Equal(new[] { "a@example.com", "b@example.com", "bcc@example.com", "c@example.com", "cc@example.com" },
                mails.SelectMany(m => m.Headers["X-RcptTo"].Split(new[] { ", " }, StringSplitOptions.None)).OrderBy(a => a));
        }

        [Fact]
        public void Send_WithBodyFromTemplateFiles()
        {
            string text = Servers.TempFile(".txt", "Dear {{name}}");
            string html = Servers.TempFile(".html", "<h1>Dear {{name}}</h1>");
            // The text file comes before the HTML file, the same order as the Mandrill
            // template-file constructor.
            var email = new SMTPEmail("to@example.com", "from@example.com", "Files", text, html, Constants.TemplatePathType.FilePath);
            email.AddContent(new List<EmailContent> { new EmailContent("{{name}}", "Bob") });

            email.Send();

            MimeMessage mail = Servers.ReceivedMail().Single();
            Assert.Equal("<h1>Dear Bob</h1>", mail.HtmlBody.TrimEnd());
            Assert.Equal("Dear Bob", mail.TextBody.TrimEnd());
        }

        [Fact]
        public void NoServerListening_FailsEachAddress()
        {
            // Nothing listens on port 2599, so every connection attempt fails.
            string outcome = Servers.RunWithConfig("<system.net><mailSettings><smtp><network host=\"127.0.0.1\" port=\"2599\" /></smtp></mailSettings></system.net>", SendWithNoServer);

            // Each recipient fails on its own and is listed in send order. Errored is True and no
            // mail is sent.
            Assert.Equal("True, 2 failed, 0 sent: a@example.com b@example.com", outcome);
        }

        /// <summary>
        /// Static so it can run in the other AppDomain. The asserts here check every failure reason
        /// before the summary string is stored.
        /// </summary>
        static void SendWithNoServer()
        {
            EasyEmailResponse response = new SMTPEmail(new List<string> { "a@example.com", "b@example.com" }, "from@example.com", "S", "B").Send();
            Assert.All(response.EmailFailures, f => Assert.StartsWith("There was a problem whilst sending the email. Message: ", f.Reason));
            AppDomain.CurrentDomain.SetData("result", string.Format("{0}, {1} failed, {2} sent: {3}", response.Errored, response.NumberOfEmailsFailed, response.NumberOfEmailsSent, string.Join(" ", response.EmailFailures.Select(f => f.Recipient.EmailAddress))));
        }
    }
}
