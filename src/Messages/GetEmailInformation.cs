/*
 * Fetches delivery details for one sent message from the Mandrill messages/info XML endpoint and
 * maps them into a SentEmailInformation. The constructor reads the API key from app settings and
 * runs the whole request at once, so a constructed object already holds both the parsed data and
 * the raw XML reply. ToRequest builds the body from the key and ID. Process posts it, then walks
 * the result element's children into lists of tags, metadata, SMTP events, opens, clicks and
 * resends.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Xml;
using EasyEmailForMandrill.Messages.EmailInformation;

namespace EasyEmailForMandrill.Messages
{
    public class GetEmailInformation
    {
		#region Properties 

		string _MandrillKey;
		string _ID;
		SentEmailInformation _SentEmailInformation;
		XmlDocument _RawXMLAccountInformation;

		private string MandrillKey { get { return _MandrillKey; } set { _MandrillKey = value; } }
		private string ID { get { return _ID; } set { _ID = value; } }
		public SentEmailInformation SentEmailInformation { get { return _SentEmailInformation; } set { _SentEmailInformation = value; } }
		public XmlDocument RawXMLAccountInformation { get { return _RawXMLAccountInformation; } set { _RawXMLAccountInformation = value; } }

		#endregion

		public GetEmailInformation(string id)
		{
			// If the EE.MandrillKey setting is missing, ToString throws NullReferenceException
			// here, before any request is sent.
			MandrillKey = ConfigurationManager.AppSettings["EE.MandrillKey"].ToString();
			ID = id;
			SentEmailInformation = new SentEmailInformation();
			Process();

		}

		void Process()
		{


			string requestAsString = ToRequest();
			string url = "https://mandrillapp.com/api/1.0/messages/info.xml";
			HTTPPostHelper httpPost = new HTTPPostHelper();
			// The reply is kept exactly as returned, so fields not mapped below can still be read
			// from it.
			RawXMLAccountInformation = httpPost.HTTPPost(url, requestAsString);

			try
			{
				// The document's root element must be named result. Otherwise xmlResult is null,
				// the next line throws, and the catch reports the error element's message instead.
				XmlElement xmlResult = RawXMLAccountInformation["result"];
				SentEmailInformation.TimeStamp = xmlResult["ts"].InnerText;
				SentEmailInformation.ID = xmlResult["_id"].InnerText;
				SentEmailInformation.Sender = xmlResult["sender"].InnerText;
				SentEmailInformation.Template = xmlResult["template"].InnerText;
				SentEmailInformation.Subject = xmlResult["subject"].InnerText;
				SentEmailInformation.Email = xmlResult["email"].InnerText;
				// Convert.ToInt32 throws if the opens or clicks text is not a whole number, and
				// that error also lands in the catch.
				SentEmailInformation.NumberOfOpens = Convert.ToInt32(xmlResult["opens"].InnerText);
				SentEmailInformation.NumberOfClicks = Convert.ToInt32(xmlResult["clicks"].InnerText);
				SentEmailInformation.State = xmlResult["state"].InnerText;
				
				// Each list is created before its section is checked, so a reply that lacks the
				// section leaves an empty list rather than null.
				SentEmailInformation.Tags = new List<string>();
				if (xmlResult["tags"] != null)
				{
					// GetElementsByTagName searches all descendants, so every value element at any
					// depth under tags is taken.
					foreach (XmlElement x in xmlResult["tags"].GetElementsByTagName("value"))
					{
						SentEmailInformation.Tags.Add(x.InnerText);
					}
				}

				SentEmailInformation.MetaData = new List<MetaData>();
				if (xmlResult["metadata"] != null)
				{
					foreach (XmlElement x in xmlResult["metadata"].GetElementsByTagName("value"))
					{
						// Each metadata value must contain user_id and website children. If one is
						// missing, the indexer returns null and InnerText throws, which fails the
						// whole parse.
						SentEmailInformation.MetaData.Add(new MetaData()
						{
							UserID = x["user_id"].InnerText,
							Website = x["website"].InnerText
						});
					}
				}

				SentEmailInformation.SMTPEvents = new List<SMTPEvent>();
				if (xmlResult["smtp_events"] != null)
				{
					foreach (XmlElement x in xmlResult["smtp_events"].GetElementsByTagName("value"))
					{
						SentEmailInformation.SMTPEvents.Add(new SMTPEvent()
						{
							TimeStamp = x["ts"].InnerText,
							Information = x["diag"].InnerText,
							Type = x["type"].InnerText
						});
					}
				}

				SentEmailInformation.Opens = new List<OpenInformation>();
				if (xmlResult["opens_detail"] != null)
				{
					foreach (XmlElement x in xmlResult["opens_detail"].GetElementsByTagName("value"))
					{
						SentEmailInformation.Opens.Add(new OpenInformation()
						{
							IPAddress = x["ip"].InnerText,
							Location = x["location"].InnerText,
							TimeStamp = x["ts"].InnerText,
							UserAgent = x["ua"].InnerText
						});
					}
				}

				SentEmailInformation.Clicks = new List<ClickInformation>();
				if (xmlResult["clicks_detail"] != null)
				{
					foreach (XmlElement x in xmlResult["clicks_detail"].GetElementsByTagName("value"))
					{
						SentEmailInformation.Clicks.Add(new ClickInformation()
						{
							IPAddress = x["ip"].InnerText,
							Location = x["location"].InnerText,
							TimeStamp = x["ts"].InnerText,
							URL = x["url"].InnerText,
							UserAgent = x["ua"].InnerText
						});
					}
				}

				SentEmailInformation.Resends = new List<Resend>();
				if (xmlResult["resends"] != null)
				{
					foreach (XmlElement x in xmlResult["resends"].GetElementsByTagName("value"))
					{
						SentEmailInformation.Resends.Add(new Resend()
						{
							Email = x["email"].InnerText,
							TimeStamp = x["ts"].InnerText,
						});
					}
				}
				
			}
			catch (Exception exception)
			{
				// An error reply has no result element; its own message tells why.
				XmlElement error = RawXMLAccountInformation["error"];
				throw new Exception(string.Format("There was a problem whilst {0}. Message: {1}", "reading the email information", error != null ? error["message"].InnerText : exception.Message));
			}
		}

		string ToRequest()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("{ ");
			// The key is written first with Constants.fieldFormat and the ID last with
			// Constants.fieldFormatEnd, and the pair is wrapped in braces to form the request
			// body.
			stringBuilder.AppendFormat(Constants.fieldFormat, "key", MandrillKey);
			stringBuilder.AppendFormat(Constants.fieldFormatEnd, "id", ID);
			stringBuilder.Append("} ");

			return stringBuilder.ToString();
		}
    }
}
