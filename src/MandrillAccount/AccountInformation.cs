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
            string RequestXML = ToRequest();
            string url = "https://mandrillapp.com/api/1.0/users/info.xml";

            var http = new HTTPPostHelper();
            var result = http.HTTPPost(url, RequestXML);
            // Set before parsing, which reads the reply from here.
            RawXMLAccountInformation = result;

            // A missing element or unparsable number, as in an error reply, throws to the caller.
            try
            {
                // - Populate properties.
                XmlElement RESULT = RawXMLAccountInformation["result"];

                this.UserName = RESULT["username"].InnerText;
                this.CreatedAt = RESULT["created_at"].InnerText;
                this.PublicID = RESULT["public_id"].InnerText;
                this.Reputation = Convert.ToInt64(RESULT["reputation"].InnerText);
                this.HourlyQuota = Convert.ToInt64(RESULT["hourly_quota"].InnerText);
                // Backlog is parsed as Int32, so a value beyond int range throws.
                this.Backlog = Convert.ToInt32(RESULT["backlog"].InnerText);

                XmlElement STATS = RESULT["stats"];
                
                this.TodaySendSummary = XMLToSendSummary(STATS["today"]);
                this.Last7DaysSendSummary = XMLToSendSummary(STATS["last_7_days"]);
                this.Last30DaysSummary = XMLToSendSummary(STATS["last_30_days"]);
                this.Last60DaysSendSummary = XMLToSendSummary(STATS["last_60_days"]);
                this.Last90SendSummary = XMLToSendSummary(STATS["last_90_days"]);
                this.AllTimeSendSummary = XMLToSendSummary(STATS["all_time"]);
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
        private SendSummary XMLToSendSummary(XmlElement XML)
        {
            SendSummary SD = new SendSummary();

            SD.Sent = Convert.ToInt32(XML["sent"].InnerText);
            SD.HardBounces = Convert.ToInt32(XML["hard_bounces"].InnerText);
            SD.SoftBounces = Convert.ToInt32(XML["soft_bounces"].InnerText);
            SD.Rejects = Convert.ToInt32(XML["rejects"].InnerText);
            SD.Complaints = Convert.ToInt32(XML["complaints"].InnerText);
            SD.Unsubs = Convert.ToInt32(XML["unsubs"].InnerText);
            SD.Opens = Convert.ToInt32(XML["opens"].InnerText);
            SD.UniqueOpens = Convert.ToInt32(XML["unique_opens"].InnerText);
            SD.Clicks = Convert.ToInt32(XML["clicks"].InnerText);
            SD.UniqueClicks = Convert.ToInt32(XML["unique_clicks"].InnerText);
            
            return SD;
        }

        #endregion

    }
}
