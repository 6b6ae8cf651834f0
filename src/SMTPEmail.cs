/*
 * Builds an email from literal text, a database template, or two template files or URLs, then
 * sends a separate copy to each To address through System.Net.Mail. The constructors fix the
 * recipients, sender, subject and the HTML and plain text bodies. The Add methods then add
 * addresses, attachments, headers and placeholder substitutions before Send is called. Send walks
 * the To list, builds one MailMessage per address with both bodies as alternate views, and gathers
 * successes and failures into one EasyEmailResponse through Utilities.ReturnOutcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace EasyEmailForMandrill
{
    public class SMTPEmail
    {

		#region Properties 

		List<string> _To;
		string _From;
		string _Subject;
		string _HTMLBodyText;
		string _PlainTextBodyText;
		List<string> _Attachments;
		List<string> _ReplyTo;
		Constants.EmailPriority _Priority;
		List<string> _CC;
		List<string> _BCC;
		List<EmailHeader> _Headers;

		private List<string> To { get { return _To; } set { _To = value; } }
		private string From { get { return _From; } set { _From = value; } }
		private string Subject { get { return _Subject; } set { _Subject = value; } }
		private string HTMLBodyText { get { return _HTMLBodyText; } set { _HTMLBodyText = value; } }
		private string PlainTextBodyText { get { return _PlainTextBodyText; } set { _PlainTextBodyText = value; } }
		private List<string> Attachments { get { return _Attachments; } set { _Attachments = value; } }
		private List<string> ReplyTo { get { return _ReplyTo; } set { _ReplyTo = value; } }
		private Constants.EmailPriority Priority { get { return _Priority; } set { _Priority = value; } }
		private List<string> CC { get { return _CC; } set { _CC = value; } }
		private List<string> BCC { get { return _BCC; } set { _BCC = value; } }
		private List<EmailHeader> Headers { get { return _Headers; } set { _Headers = value; } }


		/// <summary>
		/// Each read builds a new AlternateView from the current text. Send therefore gets a fresh
		/// view for every MailMessage, and substitutions made by AddContent appear in it.
		/// </summary>
		private AlternateView HTMLBody
		{
			get
			{
				return AlternateView.CreateAlternateViewFromString(HTMLBodyText, Encoding.UTF8, "text/html");
			}
		}

		private AlternateView PlainTextBody
		{
			get
			{
				return AlternateView.CreateAlternateViewFromString(PlainTextBodyText, Encoding.UTF8, "text/plain");
			}
		}


		#endregion

		#region Constructors 

		/// <summary>
		/// The single body is used as both the HTML view and the plain text view.
		/// </summary>
		public SMTPEmail(string to, string from, string subject, string body)
		{
			To = new List<string>();
			// When the address fails validation, To stays an empty list, and Send then sends
			// nothing.
			if (Utilities.ValidateEmailAddress_Internal(to))
			{
				To.Add(to);
			}
			From = from;
			Subject = subject;
			HTMLBodyText = body;
			PlainTextBodyText = body;
		}

		public SMTPEmail(string to, string from, string subject, string HTMLBody, string plainTextBody)
		{
			To = new List<string>();
			if (Utilities.ValidateEmailAddress_Internal(to))
			{
				To.Add(to);
			}
			From = from;
			Subject = subject;
			HTMLBodyText = HTMLBody;
			PlainTextBodyText = plainTextBody;
		}

		public SMTPEmail(string to, string from, DatabaseTemplateRequest databaseTemplateRequest)
		{
			// The template is read before the address is checked, so a database failure throws
			// from the constructor.
			DatabaseTemplate dbTemplate = databaseTemplateRequest.GetTemplate();

			To = new List<string>();
			if (Utilities.ValidateEmailAddress_Internal(to))
			{
				To.Add(to);
			}
			From = from;
			Subject = dbTemplate.Subject;
			HTMLBodyText = dbTemplate.HTMLMessage;
			PlainTextBodyText = dbTemplate.PlainTextMessage;
		}

		/// <summary>
		/// FilePath reads the plain text file first, while URI downloads the HTML first. Any other
		/// path type leaves both bodies empty, and every read error is rethrown with only its
		/// message.
		/// </summary>
		public SMTPEmail(string to, string from, string subject, string templatePath_PlainText, string templatePath_HTML, Constants.TemplatePathType templatePathType)
		{
			string plainTextText = "";
			string htmlText = "";
			try
			{
				if (templatePathType == Constants.TemplatePathType.FilePath)
				{
					StreamReader sr = new StreamReader(templatePath_PlainText);
					plainTextText = sr.ReadToEnd();
					sr.Close();
					sr = new StreamReader(templatePath_HTML);
					htmlText = sr.ReadToEnd();
					sr.Close();
				}
				if (templatePathType == Constants.TemplatePathType.URI)
				{
					using (WebClient client = new WebClient())
					{
						byte[] data = client.DownloadData(templatePath_HTML);
						// Downloads are decoded as UTF-8 whatever encoding the server declares.
						htmlText = Encoding.UTF8.GetString(data);
						data = client.DownloadData(templatePath_PlainText);
						plainTextText = Encoding.UTF8.GetString(data);
					}
				}
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("There was a problem whilst {0}. Message: {1}", "reading the template", ex.Message));
			}

			To = new List<string>();
			if (Utilities.ValidateEmailAddress_Internal(to))
			{
				To.Add(to);
			}
			From = from;
			Subject = subject;
			HTMLBodyText = htmlText;
			PlainTextBodyText = plainTextText;
		}

		#endregion Constructors

		#region To 

		/// <summary>
		/// The caller's list itself becomes To, not a copy, so later changes to it or AddRecipient
		/// calls affect both. If validation fails, To stays null and Send throws on To.Count,
		/// unless AddRecipient creates the list first.
		/// </summary>
		public SMTPEmail(List<string> to, string from, string subject, string body)
		{
			if (Utilities.ValidateEmailAddresses_Internal(to))
			{
				To = to;
			}
			From = from;
			Subject = subject;
			HTMLBodyText = body;
			PlainTextBodyText = body;
		}

		public SMTPEmail(List<string> to, string from, string subject, string HTMLBody, string plainTextBody)
		{
			if (Utilities.ValidateEmailAddresses_Internal(to))
			{
				To = to;
			}
			From = from;
			Subject = subject;
			HTMLBodyText = HTMLBody;
			PlainTextBodyText = plainTextBody;

		}

		public SMTPEmail(List<string> to, string from, DatabaseTemplateRequest databaseTemplateRequest)
		{
			DatabaseTemplate dbTemplate = databaseTemplateRequest.GetTemplate();

			if (Utilities.ValidateEmailAddresses_Internal(to))
			{
				To = to;
			}
			From = from;
			Subject = dbTemplate.Subject;
			HTMLBodyText = dbTemplate.HTMLMessage;
			PlainTextBodyText = dbTemplate.PlainTextMessage;
		}

		public SMTPEmail(List<string> to, string from, string subject, string templatePath_PlainText, string templatePath_HTML, Constants.TemplatePathType templatePathType)
		{
			string plainTextText = "";
			string htmlText = "";
			try
			{
				if (templatePathType == Constants.TemplatePathType.FilePath)
				{
					StreamReader sr = new StreamReader(templatePath_PlainText);
					plainTextText = sr.ReadToEnd();
					sr.Close();
					sr = new StreamReader(templatePath_HTML);
					htmlText = sr.ReadToEnd();
					sr.Close();
				}
				if (templatePathType == Constants.TemplatePathType.URI)
				{
					using (WebClient client = new WebClient())
					{
						byte[] data = client.DownloadData(templatePath_HTML);
						htmlText = Encoding.UTF8.GetString(data);
						data = client.DownloadData(templatePath_PlainText);
						plainTextText = Encoding.UTF8.GetString(data);
					}
				}
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("There was a problem whilst {0}. Message: {1}", "reading the template", ex.Message));
			}

			if (Utilities.ValidateEmailAddresses_Internal(to))
			{
				To = to;
			}
			From = from;
			Subject = subject;
			HTMLBodyText = htmlText;
			PlainTextBodyText = plainTextText;
		}
		#endregion

		#region Adders 

		/// <summary>
		/// Only the path is stored. The file is opened when Send builds each message, so a missing
		/// file fails every recipient.
		/// </summary>
		public void AddAttachment(string path)
		{
			if (Attachments == null)
			{
				Attachments = new List<string>();
			}
			Attachments.Add(path);
		}

		/// <summary>
		/// An invalid address is dropped without error. The list is created on first use, for the
		/// constructors that left it null.
		/// </summary>
		public void AddRecipient(string address)
		{
			if (Utilities.ValidateEmailAddress_Internal(address))
			{
				if (To == null)
				{
					To = new List<string>();
				}
				To.Add(address);
			}
		}

		public void AddCC(string address)
		{
			if (Utilities.ValidateEmailAddress_Internal(address))
			{
				if (CC == null)
				{
					CC = new List<string>();
				}
				CC.Add(address);
			}
		}

		public void AddBCC(string address)
		{
			if (Utilities.ValidateEmailAddress_Internal(address))
			{
				if (BCC == null)
				{
					BCC = new List<string>();
				}
				BCC.Add(address);
			}
		}

		public void AddReplyTo(string address)
		{
			if (Utilities.ValidateEmailAddress_Internal(address))
			{
				if (ReplyTo == null)
				{
					ReplyTo = new List<string>();
				}
				ReplyTo.Add(address);
			}
		}

		public void SetPriority(Constants.EmailPriority priority)
		{
			Priority = priority;
		}

		/// <summary>
		/// Replaces every occurrence in both bodies, so placeholder "[Count]" with content "3"
		/// turns "You have [Count] items" into "You have 3 items". A null body or an empty
		/// placeholder makes Replace throw.
		/// </summary>
		public void AddContent(EmailContent emailContent)
		{
			HTMLBodyText = HTMLBodyText.Replace(emailContent.Placeholder, emailContent.Content);
			PlainTextBodyText = PlainTextBodyText.Replace(emailContent.Placeholder, emailContent.Content);
		}

		public void AddContent(List<EmailContent> emailContents)
		{
			// Contents are applied in list order to the text as changed so far, so a content that
			// holds a later placeholder is itself replaced.
			foreach (EmailContent content in emailContents)
			{
				HTMLBodyText = HTMLBodyText.Replace(content.Placeholder, content.Content);
				PlainTextBodyText = PlainTextBodyText.Replace(content.Placeholder, content.Content);
			}
		}

		public void AddHeader(EmailHeader emailHeader)
		{
			if (Headers == null)
			{
				Headers = new List<EmailHeader>();
			}
			// A header whose name was already added is refused with an exception rather than
			// overwritten.
			if (Utilities.ValidateNewEmailHeader(Headers, emailHeader))
			{
				Headers.Add(emailHeader);
			}
			else
			{
				throw new Exception(string.Format("There was a problem whilst {0}. Message: {1}", "adding the EmailHeader", "Header with that name has already been added."));
			}
		}
		#endregion

		#region Send 

		/// <summary>
		/// Each To address gets its own MailMessage and SMTP send, so one bad address fails only
		/// its own entry. Send failures are recorded in the outcome instead of being thrown.
		/// </summary>
		public EasyEmailResponse Send()
		{
			// For three addresses where the second fails, the loop ends with pending 3, sent 2,
			// failed 1 and hasFailure true.
			int pendingCount = To.Count;
			int sentQty = 0;
			int failureQty = 0;

			List<EmailFailure> failures = new List<EmailFailure>();
			List<EmailSuccess> successes = new List<EmailSuccess>();

			bool hasFailure = false;

			if (string.IsNullOrEmpty(From))
			{
				// An empty sender falls back to Utilities.GetDefaultFrom, and the fallback is
				// stored, so later calls reuse it.
				From = Utilities.GetDefaultFrom();
			}

			foreach (string to in To)
			{
				try
				{
					using (MailMessage mail = new MailMessage(From, to))
					{
						mail.Subject = Subject;
						// Plain text goes first and HTML last, the order in which
						// multipart/alternative lists parts from least to most preferred.
						mail.AlternateViews.Add(PlainTextBody);
						mail.AlternateViews.Add(HTMLBody);

						if (Attachments != null)
						{
							foreach (string attachmentPath in Attachments)
							{
								mail.Attachments.Add(new System.Net.Mail.Attachment(attachmentPath));
							}
						}

						// The CC and BCC addresses get one copy in all, on the first mail that is sent, not one per To address.
						if (CC != null && sentQty == 0)
						{
							foreach (string carbonCopy in CC)
							{
								mail.CC.Add(carbonCopy);
							}
						}

						// This check and the CC check test sentQty rather than the loop index, so
						// if the first send fails, the next attempt carries CC and BCC again.
						if (BCC != null && sentQty == 0)
						{
							foreach (string blindCarbonCopy in BCC)
							{
								mail.Bcc.Add(blindCarbonCopy);
							}
						}

						if (ReplyTo != null)
						{
							foreach (string replyTo in ReplyTo)
							{
								mail.ReplyToList.Add(replyTo);
							}
						}

						// Priority keeps its enum default when SetPriority was never called.
						mail.Priority = Utilities.TranslatePriority(Priority);

						if (Headers != null)
						{
							mail.Headers.Add(Utilities.EmailHeaderListToNameValueCollection(Headers));
						}

						// The parameterless SmtpClient takes its host and credentials from the
						// application's mail settings configuration.
						using (SmtpClient smtp = new SmtpClient())
						{
							smtp.Send(mail);
						}

						sentQty++;
						successes.Add(new EmailSuccess(new Recipient(to), null, "sent", null));
					}

				}
				catch (Exception ex)
				{
					string errorMessage = ex.Message;
					try
					{
						if (ex.InnerException != null)
						{
							errorMessage = ex.InnerException.Message;
						}
					}
					catch 
					{
					}

					failureQty++;
					failures.Add(new EmailFailure(new Recipient(to), string.Format("There was a problem whilst {0}. Message: {1}", "sending the email", errorMessage)));
					hasFailure = true;
				}

			}

			return Utilities.ReturnOutcome(pendingCount, sentQty, failureQty, failures, hasFailure, successes);

		}

		#endregion
  
    }
}
