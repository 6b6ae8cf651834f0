using System;
using System.Xml;
using System.Text;
using System.Configuration;

namespace EasyEmailForMandrill.MandrillAccount
{

    /// <summary>
    /// Built fully at construction: each constructor sends one request and fills the properties
    /// before returning.
    /// </summary>
    public class AccountInformation
    {

        #region -- Properties --

        private string MandrillKey { get; set; }

        public string UserName { get; set; }
        public string CreatedAt { get; set; }
        public string PublicID { get; set; }
        public Int64 Reputation { get; set; }
        public Int64 HourlyQuota { get; set; }
        public int Backlog { get; set; }
        public SendSummary TodaySendSummary { get; set; }
        public SendSummary Last7DaysSendSummary { get; set; }
        public SendSummary Last30DaysSummary { get; set; }
        public SendSummary Last60DaysSendSummary { get; set; }
        public SendSummary Last90SendSummary { get; set; }
        public SendSummary AllTimeSendSummary { get; set; }


        public XmlDocument RawXMLAccountInformation { get; set; }
        
        #endregion

        #region -- Constructors --
        
        /// <summary>
        /// This constructor will take the Mandrill Key as a parameter and populate all the account information.
        /// </summary>
        /// <param name="mandrillKey"></param>

        public AccountInformation(string mandrillKey)
        {
            // Must be set before Process, since ToRequest reads it to build the request body.
            MandrillKey = mandrillKey;
            // - Populate Account Information.
            this.Process();
        }

        /// <summary>
        /// This will utilize EE.MandrillKey from the Web.Config to populate the MandrillKey.
        /// The EE.MandrillKey:<appSettings> <add key="EE.MandrillKey" value="Your Mandrill Key Here"/></appSettings>
        /// </summary>
        public AccountInformation()
        {
            // MandrillKey is always empty here, so the appSettings entry is always read; a missing
            // entry throws before any request is sent.
            if (string.IsNullOrEmpty(MandrillKey))
                MandrillKey = ConfigurationManager.AppSettings["EE.MandrillKey"].ToString();
   
            // Runs the request only after the key has been resolved from configuration.
            this.Process();
        }


        private void Process()
        {
            string request = ToRequest();
            string url = "https://mandrillapp.com/api/1.0/users/info.xml";

            var http = new HTTPPostHelper();
            // Set before parsing, which reads the reply from here.
            RawXMLAccountInformation = http.HTTPPost(url, request);

            // A missing element or unparsable number, as in an error reply, throws to the caller.
            try
            {
                // - Populate properties.
                XmlElement result = RawXMLAccountInformation["result"];

                this.UserName = result["username"].InnerText;
                this.CreatedAt = result["created_at"].InnerText;
                this.PublicID = result["public_id"].InnerText;
                this.Reputation = Convert.ToInt64(result["reputation"].InnerText);
                this.HourlyQuota = Convert.ToInt64(result["hourly_quota"].InnerText);
                // Backlog is parsed as Int32, so a value beyond int range throws.
                this.Backlog = Convert.ToInt32(result["backlog"].InnerText);

                XmlElement stats = result["stats"];
                
                this.TodaySendSummary = XMLToSendSummary(stats["today"]);
                this.Last7DaysSendSummary = XMLToSendSummary(stats["last_7_days"]);
                this.Last30DaysSummary = XMLToSendSummary(stats["last_30_days"]);
                this.Last60DaysSendSummary = XMLToSendSummary(stats["last_60_days"]);
                this.Last90SendSummary = XMLToSendSummary(stats["last_90_days"]);
                this.AllTimeSendSummary = XMLToSendSummary(stats["all_time"]);
            }
            catch (Exception exception)
            {
                // An error reply has no result element; its own message tells why.
                XmlElement error = RawXMLAccountInformation["error"];
                throw new Exception(string.Format("There was a problem whilst {0}. Message: {1}", "reading the account information", error != null ? error["message"].InnerText : exception.Message));
            }
        }

        /// <summary>
        /// Builds the JSON body by hand, e.g. key abc gives { "key": "abc" } with trailing spaces;
        /// the key is inserted unescaped.
        /// </summary>
        private string ToRequest()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(@"{ ");
            sb.AppendFormat(Constants.fieldFormatEnd, "key", this.MandrillKey);
            sb.Append("} ");
            
            return sb.ToString();
        }

        /// <summary>
        /// Throws on a null element or a missing child, which the caller's catch reports; each
        /// count must fit in an int.
        /// </summary>
        private SendSummary XMLToSendSummary(XmlElement summaryElement)
        {
            SendSummary sendSummary = new SendSummary();

            sendSummary.Sent = Convert.ToInt32(summaryElement["sent"].InnerText);
            sendSummary.HardBounces = Convert.ToInt32(summaryElement["hard_bounces"].InnerText);
            sendSummary.SoftBounces = Convert.ToInt32(summaryElement["soft_bounces"].InnerText);
            sendSummary.Rejects = Convert.ToInt32(summaryElement["rejects"].InnerText);
            sendSummary.Complaints = Convert.ToInt32(summaryElement["complaints"].InnerText);
            sendSummary.Unsubs = Convert.ToInt32(summaryElement["unsubs"].InnerText);
            sendSummary.Opens = Convert.ToInt32(summaryElement["opens"].InnerText);
            sendSummary.UniqueOpens = Convert.ToInt32(summaryElement["unique_opens"].InnerText);
            sendSummary.Clicks = Convert.ToInt32(summaryElement["clicks"].InnerText);
            sendSummary.UniqueClicks = Convert.ToInt32(summaryElement["unique_clicks"].InnerText);
            
            return sendSummary;
        }

        #endregion

    }
}
