/*
 * Drives MandrillEmail, TemplateFunctions, AccountInformation and GetEmailInformation against the
 * Mandrill stub started by Servers. Most tests send, then fetch the request the stub recorded
 * under the returned ID (through Servers.Arrived or SentRequest) and check the posted fields.
 * Tests that need different app settings run a static method in a separate AppDomain through
 * Servers.RunWithConfig and get back a single result string. The account test counts sends across
 * the whole stub, so it relies on the assembly-wide setting that turns off test parallelization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EasyEmailForMandrill;
using EasyEmailForMandrill.MandrillAccount;
using EasyEmailForMandrill.MandrillTemplate;
using EasyEmailForMandrill.ManagingTemplates;
using EasyEmailForMandrill.MergeVars;
using EasyEmailForMandrill.Messages;
using Xunit;

namespace Tests
{
    public class MandrillTests
    {
        public MandrillTests()
        {
            // Touching the field runs Servers' static initializer, so the stub is listening before
            // the first send.
            GC.KeepAlive(Servers.Mandrill);
        }

        static List<Dictionary<string, object>> Items(object list)
        {
            // Lists in a recorded request come back as an untyped enumerable of dictionaries. The
            // cast throws if any element is not a dictionary.
            return ((IEnumerable)list).Cast<Dictionary<string, object>>().ToList();
        }


        [Fact]
        public void Send_WithHtmlAndTextBody_ReturnsTheServiceIds()
        {
            var email = new MandrillEmail(new Recipient("jane@example.com", "Jane Doe"), "shop@example.com", "Your order", "<p>Thanks</p>", "Thanks");

            EasyEmailResponse response = email.Send();

            Assert.False(response.Errored);
            Assert.True(response.AllEmailsSent);
            // The message is built from the counts. With one recipient delivered it reads "Out of
            // 1 ... 1 were sent and 0 failed."
            Assert.Equal("Out of 1 emails to be sent 1 were sent and 0 failed.", response.Message);
            Assert.Equal("sent", response.EmailSent[0].Status);
            Assert.Equal("jane@example.com", response.EmailSent[0].Recipient.EmailAddress);
            Dictionary<string, object> message = Servers.Arrived(response);
            Assert.Equal("<p>Thanks</p>", message["html"]);
            Assert.Equal("Thanks", message["text"]);
            Assert.Equal("Your order", message["subject"]);
            Assert.Equal("shop@example.com", message["from_email"]);
            // The recipient's display name is posted as "name" on the first "to" entry.
            Assert.Equal("Jane Doe", Items(message["to"])[0]["name"]);
        }

        [Fact]
        public void Send_WithBodyFromTemplateFilesOrUris_ReplacesPlaceholders()
        {
            string text = Servers.TempFile(".txt", "Hello {{name}}, from {{shop}}");
            string html = Servers.TempFile(".html", "<b>Hello {{name}}</b>, from {{shop}}");
            // Each row holds the text source, the HTML source and the path type's name. The type
            // is kept as a string because the array is string[], and it is parsed back below.
            var sources = new[]
            {
                new[] { text, html, Constants.TemplatePathType.FilePath.ToString() },
                new[] { new Uri(text).AbsoluteUri, new Uri(html).AbsoluteUri, Constants.TemplatePathType.URI.ToString() }
            };
            foreach (string[] source in sources)
            {
                var type = (Constants.TemplatePathType)Enum.Parse(typeof(Constants.TemplatePathType), source[2]);
                var email = new MandrillEmail(new List<Recipient> { new Recipient("ann@example.com") }, "shop@example.com", "Hi", source[0], source[1], type);
                email.AddContent(new EmailContent("{{name}}", "Ann"));
                // The single and the list overloads of AddContent both feed the same replacements,
                // and each placeholder is replaced in both bodies.
                email.AddContent(new List<EmailContent> { new EmailContent("{{shop}}", "The Shop") });

                Dictionary<string, object> message = Servers.Arrived(email.Send());

                Assert.Equal("<b>Hello Ann</b>, from The Shop", message["html"]);
                Assert.Equal("Hello Ann, from The Shop", message["text"]);
            }

            // Appending ".gone" names a file that does not exist, and the read fails inside the
            // constructor rather than at Send.
            var missing = Assert.Throws<Exception>(() => new MandrillEmail(new Recipient("ann@example.com"), "shop@example.com", "Hi", text + ".gone", html, Constants.TemplatePathType.FilePath));
            Assert.StartsWith("There was a problem whilst reading the template.", missing.Message);
        }

        [Fact]
        public void Send_WithStoredTemplate_PostsTemplateNameAndContent()
        {
            // A GUID suffix gives each run a new template name, so a template left on the stub by
            // an earlier test cannot collide with it.
            string name = "welcome-" + Guid.NewGuid().ToString("N");
            TemplateFunctions.CreateTemplate(name, "team@example.com", "Team", "Welcome", "<div mc:edit=\"main\"></div>", "Welcome", true, null);
            // The content block is named "main" to match the mc:edit region in the template's
            // code.
            var template = new Template(name, new List<TemplateContent> { new TemplateContent("main", "Hi there") });
            var email = new MandrillEmail(new Recipient("new@example.com"), "team@example.com", "Welcome aboard", template);

            EasyEmailResponse response = email.Send();

            Assert.Equal(1, response.NumberOfEmailsSent);
            Dictionary<string, object> request = Servers.Mandrill.SentRequest(response.EmailSent[0].ID);
            Assert.Equal(name, request["template_name"]);
            Assert.Equal("Hi there", Items(request["template_content"])[0]["content"]);
            // Once an email uses a stored template, adding body content replacements throws.
            Assert.Throws<Exception>(() => email.AddContent(new List<EmailContent> { new EmailContent("a", "b") }));
        }

        [Fact]
        public void Send_WithEveryMessageOption_PostsThemAll()
        {
            string pdf = Servers.TempFile(".pdf", "%PDF-1.4 fake");
            string png = Servers.TempFile(".png", "PNG bytes");
            string txt = Servers.TempFile(".txt", "plain\r\ntext");
            var email = new MandrillEmail(new Recipient("one@example.com"), null, "Options", "<p>*|GREETING|*</p>", "*|GREETING|*");
            email.AddRecipient(new Recipient("two@example.com"));
            email.SetFromName("The Shop");
            email.AddAttachment(new EasyEmailForMandrill.Attachment(pdf, Constants.AttachmentType.PDF));
            email.AddAttachment(new EasyEmailForMandrill.Attachment(png, Constants.AttachmentType.Image));
            email.AddAttachment(new EasyEmailForMandrill.Attachment(txt, Constants.AttachmentType.Text));
            email.AddHeader(new EmailHeader("X-Order", "42"));
            email.AddGlobalMergeVar("GREETING", "Hello");
            email.AddMergeVar(new MergeVar("two@example.com", new List<Var> { new Var("GREETING", "Hi two") }));
            email.AddGoogleAnalyticsDomain("example.com");
            email.AddGoogleAnalyticsDomain("example.org");
            // Adding two domains and removing one leaves only example.com in the posted list.
            email.RemoveGoogleAnalyticsDomain("example.org");
            email.SetGoogleAnalyticsCampaign("spring");
            email.SetTrackOpens(false);
            email.SetTrackClicks(false);

            EasyEmailResponse response = email.Send();

            // The count is per recipient: the original one plus the one added gives 2.
            Assert.Equal(2, response.NumberOfEmailsSent);
            Dictionary<string, object> message = Servers.Arrived(response);
            Assert.Equal("default@example.com", message["from_email"]);
            Assert.Equal("The Shop", message["from_name"]);
            Assert.Equal(new[] { "one@example.com", "two@example.com" }, Items(message["to"]).Select(to => to["email"]));
            Assert.Equal("42", ((Dictionary<string, object>)message["headers"])["X-Order"]);
            Assert.Equal("Hello", Items(message["global_merge_vars"])[0]["content"]);
            Dictionary<string, object> mergeVar = Items(message["merge_vars"])[0];
            Assert.Equal("two@example.com", mergeVar["rcpt"]);
            Assert.Equal("Hi two", Items(mergeVar["vars"])[0]["content"]);
            Assert.Equal(new object[] { "example.com" }, ((IEnumerable)message["google_analytics_domains"]).Cast<object>());
            Assert.Equal("spring", message["google_analytics_campaign"]);
            Assert.Equal(false, message["track_opens"]);
            Assert.Equal(false, message["track_clicks"]);
            List<Dictionary<string, object>> attachments = Items(message["attachments"]);
            Assert.Equal(new[] { "application/pdf", "image/*", "text/*" }, attachments.Select(a => a["type"]));
            Assert.Equal(Path.GetFileName(txt), attachments[2]["name"]);
            // The attachment is posted base64-encoded with the file name only, and decoding it
            // restores the file's bytes, including the \r\n.
            Assert.Equal("plain\r\ntext", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)attachments[2]["content"])));
        }

        [Fact]
        public void RepeatedHeaderOrMergeVarNames_Throw()
        {
            var email = new MandrillEmail(new Recipient("a@example.com"), "shop@example.com", "S", "B");
            email.AddHeader(new EmailHeader("X-Tag", "a"));
            email.AddGlobalMergeVar("NAME", "a");
            email.AddMergeVar(new MergeVar("a@example.com", new List<Var> { new Var("X", "1") }));

            // Header names are compared case-insensitively, so "x-tag" clashes with "X-Tag".
            Assert.Contains("Header with that name has already been added.", Assert.Throws<Exception>(() => email.AddHeader(new EmailHeader("x-tag", "b"))).Message);
            Assert.Throws<Exception>(() => email.AddGlobalMergeVar(new GlobalMergeVar("name", "b")));
            Assert.Throws<Exception>(() => email.AddMergeVar(new MergeVar("A@example.com", new List<Var>())));
            // The three-argument overload joins the recipient's existing entry, but the variable
            // name "x" clashes with "X" there.
            Assert.Throws<Exception>(() => email.AddMergeVar("a@example.com", "x", "2"));
        }

        [Fact]
        public void MergeVarsForARecipient_JoinOneEntry_AndAnEmptiedEntryIsDropped()
        {
            var email = new MandrillEmail(new List<Recipient> { new Recipient("a@example.com"), new Recipient("b@example.com") }, "shop@example.com", "S", "*|FIRST|* *|LAST|*");
            email.AddMergeVar("a@example.com", "FIRST", "Ann");
            // Unlike adding a whole entry, this overload merges into a's entry despite the
            // different case, so a ends with FIRST then LAST.
            email.AddMergeVar("A@example.com", "LAST", "Lee");
            email.AddMergeVar("b@example.com", "FIRST", "Bob");
            // Removing b's only variable empties its entry, and the entry is then left out of
            // merge_vars.
            email.RemoveMergeVar("b@example.com", "FIRST");
            email.AddGlobalMergeVar("LAST", "Smith");
            email.RemoveGlobalMergeVar("last");

            Dictionary<string, object> message = Servers.Arrived(email.Send());

            Dictionary<string, object> entry = Items(message["merge_vars"]).Single();
            Assert.Equal("a@example.com", entry["rcpt"]);
            Assert.Equal(new[] { "FIRST", "LAST" }, Items(entry["vars"]).Select(v => v["name"]));
            // With every global var removed (again matching by name regardless of case), the key
            // is omitted entirely rather than posted as an empty list.
            Assert.False(message.ContainsKey("global_merge_vars"));
        }

        [Fact]
        public void QuotesAndLineBreaks_ArriveIntact()
        {
            // Quotes, CRLF, a tab and a backslash must all survive the request encoding unchanged.
            string body = "He said \"hi\"\r\nLine two\ttabbed \\ end";
            var email = new MandrillEmail(new Recipient("q@example.com", "O'Neil \"Q\""), "shop@example.com", "A \"quoted\" subject", body, body);
            email.AddGlobalMergeVar("NOTE", "line\nbreak");

            Dictionary<string, object> message = Servers.Arrived(email.Send());

            Assert.Equal(body, message["html"]);
            Assert.Equal("A \"quoted\" subject", message["subject"]);
            Assert.Equal("O'Neil \"Q\"", Items(message["to"])[0]["name"]);
            Assert.Equal("line\nbreak", Items(message["global_merge_vars"])[0]["content"]);

            string name = "quoted \"" + Guid.NewGuid().ToString("N") + "\"";
            // The same characters are checked on the template API, in the name, the code and a
            // label, through the TemplateInformation parsed from the reply.
            TemplateInformation template = TemplateFunctions.CreateTemplate(name, "shop@example.com", "Shop", "S", body, body, false, new List<string> { "a \"label\"" });
            Assert.Equal(name, template.Name);
            Assert.Equal(body, template.Code);
            Assert.Equal("a \"label\"", template.Labels.Single());
        }

        [Fact]
        public void InvalidStatus_BecomesAFailure()
        {
            // The other domain's config holds only the key and URL, and the constructor accepts
            // "not-an-address" there. The stub then reports that recipient with status "invalid",
            // which becomes a failure while the good address still counts as sent.
            string outcome = Servers.RunWithConfig(Settings(true), SendToAnInvalidAddress);

            Assert.Equal("1 sent, 1 failed, failure: not-an-address: There was a problem whilst sending the email. Message Status: invalid", outcome);
        }

        static string Settings(bool withKey)
        {
            // "test-key" matches the key the stub was started with, and the URL is the stub's port
            // 5081. Leaving the key out gives a config with a URL but no key.
            return "<appSettings>" + (withKey ? "<add key=\"EE.MandrillKey\" value=\"test-key\" />" : "") + "<add key=\"EE.MandrillURL\" value=\"http://127.0.0.1:5081/api/1.0/\" /></appSettings>";
        }

        /// <summary>
        /// Static because it runs in the other AppDomain as a CrossAppDomainDelegate. The result
        /// goes back as a string through SetData.
        /// </summary>
        static void SendToAnInvalidAddress()
        {
            var response = new MandrillEmail(new List<Recipient> { new Recipient("good@example.com"), new Recipient("not-an-address") }, "shop@example.com", "S", "B").Send();
            // Single() also asserts that exactly one recipient failed.
            EmailFailure failure = response.EmailFailures.Single();
            AppDomain.CurrentDomain.SetData("result", string.Format("{0} sent, {1} failed, failure: {2}: {3}", response.NumberOfEmailsSent, response.NumberOfEmailsFailed, failure.Recipient.EmailAddress, failure.Reason));
        }

        [Fact]
        public void NoKey_FailsEveryRecipient()
        {
            string outcome = Servers.RunWithConfig(Settings(false), SendWithoutKey);

            // With no key, nothing is posted. Errored is True, both recipients fail, none are
            // sent, and the raw response carries the same text as every failure reason.
            Assert.Equal("True 2 0 No Mandrill Key was found. There was a problem whilst sending the email. Message: No Mandrill Key was found.", outcome);
        }

        static void SendWithoutKey()
        {
            var response = new MandrillEmail(new List<Recipient> { new Recipient("a@example.com"), new Recipient("b@example.com") }, "shop@example.com", "S", "B").Send();
            // Distinct().Single() passes only when all failures share one reason, and it throws
            // otherwise.
            AppDomain.CurrentDomain.SetData("result", string.Join(" ", response.Errored, response.NumberOfEmailsFailed, response.NumberOfEmailsSent, response.RawResponse, response.EmailFailures.Select(f => f.Reason).Distinct().Single()));
        }

        [Fact]
        public void ServiceError_FailsTheWholeRequest()
        {
            // Naming a template the service does not know makes the service return an error for
            // the whole call.
            var template = new Template("no-such-template", new List<TemplateContent>());
            var email = new MandrillEmail(new List<Recipient> { new Recipient("a@example.com"), new Recipient("b@example.com") }, "shop@example.com", "S", template);

            EasyEmailResponse response = email.Send();

            Assert.True(response.Errored);
            Assert.Equal(2, response.NumberOfEmailsFailed);
            Assert.Equal(0, response.NumberOfEmailsSent);
            // Both recipients fail with the generic sending prefix and none are sent, rather than
            // the outcome being split per recipient.
            Assert.All(response.EmailFailures, f => Assert.StartsWith("There was a problem whilst sending the email.", f.Reason));
        }

        [Fact]
        public void TemplateFunctions_CreateUpdatePublishGetDelete()
        {
            string name = "Receipt " + Guid.NewGuid().ToString("N");

            TemplateInformation created = TemplateFunctions.CreateTemplate(name, "shop@example.com", "Shop", "Receipt", "<p>Paid</p>", "Paid", false, new List<string> { "billing", "v1" });
            Assert.Equal(name, created.Name);
            Assert.Equal(new[] { "billing", "v1" }, created.Labels);
            // A new, unpublished template reports its publish fields as empty strings, not null.
            Assert.Equal("", created.PublishCode);
            Assert.Equal("", created.PublishedDate);

            // The update passes null labels, and its subject and from values stay in the draft
            // fields until publishing.
            TemplateInformation updated = TemplateFunctions.UpdateTemplate(name, "billing@example.com", "Billing", "Receipt v2", "<p>v2</p>", "v2", false, null);
            Assert.Equal("Receipt v2", updated.Subject);
            Assert.Equal("Billing", updated.FromName);
            Assert.Equal("", updated.PublishSubject);

            TemplateInformation published = TemplateFunctions.PublishTemplate(name);
            // Publishing copies the draft subject, from address and from name into the publish
            // fields and sets a publish date.
            Assert.Equal("Receipt v2", published.PublishSubject);
            Assert.Equal("billing@example.com", published.PublishFromEmail);
            Assert.Equal("Billing", published.PublishFromName);
            Assert.NotEqual("", published.PublishedDate);

            TemplateInformation fetched = TemplateFunctions.GetTemplate(name);
            Assert.Equal("<p>v2</p>", fetched.PublishCode);
            // The slug is unchanged across the update, so it identifies the same template.
            Assert.Equal(created.TemplateSlug, fetched.TemplateSlug);

            Assert.Equal(name, TemplateFunctions.DeleteTemplate(name).Name);
            var error = Assert.Throws<Exception>(() => TemplateFunctions.GetTemplate(name));
            // After deletion, a lookup fails with the service's error name and code in the
            // message.
            Assert.StartsWith("Mandrill returned an error. Name: Unknown_Template Code: 5", error.Message);
        }

        [Fact]
        public void AccountInformation_CountsTheSends()
        {
            // The parameterless constructor takes the key from the settings, and the count is read
            // first so the check below does not depend on earlier tests.
            int before = new AccountInformation().AllTimeSendSummary.Sent;
            new MandrillEmail(new List<Recipient> { new Recipient("a@example.com"), new Recipient("b@example.com") }, "shop@example.com", "S", "B").Send();

            var account = new AccountInformation("test-key");

            Assert.Equal("stub", account.UserName);
            // Exactly 2 more are counted, one per recipient. This holds only because no other test
            // sends at the same time.
            Assert.Equal(before + 2, account.AllTimeSendSummary.Sent);
            // Today's total also includes earlier sends in this run, so only a lower bound is
            // checked.
            Assert.True(account.TodaySendSummary.Sent >= 2);

            // The wrong key is rejected in the constructor, with the service's message appended.
            var error = Assert.Throws<Exception>(() => new AccountInformation("wrong-key"));
            Assert.Equal("There was a problem whilst reading the account information. Message: Invalid API key", error.Message);
        }

        [Fact]
        public void GetEmailInformation_FindsTheSentMessage()
        {
            EasyEmailResponse response = new MandrillEmail(new Recipient("info@example.com"), "shop@example.com", "Look me up", "B").Send();
            string id = response.EmailSent[0].ID;

            // The lookup runs in the constructor and fills SentEmailInformation from the service's
            // record of that ID.
            var info = new GetEmailInformation(id).SentEmailInformation;

            Assert.Equal(id, info.ID);
            Assert.Equal("info@example.com", info.Email);
            Assert.Equal("Look me up", info.Subject);
            Assert.Equal("shop@example.com", info.Sender);
            Assert.Equal("sent", info.State);
            // No tags were set on the send, so the record's tag list is empty.
            Assert.Empty(info.Tags);
            var error = Assert.Throws<Exception>(() => new GetEmailInformation("unknown-id"));
            Assert.Equal("There was a problem whilst reading the email information. Message: No message exists with the id 'unknown-id'", error.Message);
        }
    }
}
