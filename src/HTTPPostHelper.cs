using System;
using System.Net;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using System.Configuration;

namespace EasyEmailForMandrill
{
    /// <summary>
    /// Posts a request body and parses the reply as XML; a reply that is not well-formed XML makes
    /// LoadXml throw.
    /// </summary>
    internal class HTTPPostHelper
    {

        /// <summary>
        /// Posts the JSON to Mandrill via a HttpWebRequest object
        /// </summary>
        /// <param name="json">JSON containing the information for Mandrill to deal with</param>
        /// <returns>A response from Mandrill</returns>
        public XmlDocument HTTPPost(string destination, string json)
        {
            //Tidy up the JSON without affecting the field contents itself
            List<string> whiteSpace = new List<string>()
            {
                "\r\n", "\t", "\r", "\n"
            };

            string destinationURL = destination;

            //A program may point every call at another server, e.g. a local stand-in, through EE.MandrillURL.
            string mandrillURL = ConfigurationManager.AppSettings["EE.MandrillURL"];
            if (!string.IsNullOrEmpty(mandrillURL))
            {
                destinationURL = destination.Replace("https://mandrillapp.com/api/1.0/", mandrillURL);
            }

            //Clean the JSON, mainly for debug output, but better practice.
            string jsonContent = json;
            // Every CR, LF and tab is removed, including those inside field values, so multi-line
            // text in the body is joined onto one line.
            foreach (string white in whiteSpace)
            {
                jsonContent = jsonContent.Replace(white, "").Trim();
            }

            //Create a request object to the destination
            HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(destinationURL); //use the destinationURL passed in
            // No ContentType is set, so the service receives the body without a declared media
            // type.
            myRequest.UserAgent = "Easy Email For Mandrill";

            //Set the method
            myRequest.Method = "POST";

            //Convert the submission to a byte array
            byte[] byteForm = Encoding.UTF8.GetBytes(jsonContent);

            //Set the length of the byte array.
            myRequest.ContentLength = byteForm.Length;

            //Set the stream based on the request object (i.e. this is how we are communicating)
            Stream stream = myRequest.GetRequestStream();

            //Write the JSON to the request stream.
            stream.Write(byteForm, 0, byteForm.Length);
            stream.Close();

            //Set up a place to store the result
            string response = "";

            //Capture any errors (a 400 is a Mandrill validation error).
            HttpWebResponse myResponse;
            // A WebException also carries the error response body, so both paths end in the same
            // parse of the reply text.
            StreamReader reader;
            try
            {
                //Get the response
                myResponse = (HttpWebResponse)myRequest.GetResponse();

                //Set up a reader to the stream result
                reader = new StreamReader(myResponse.GetResponseStream());

                //Set the string ready for being read => XML
                response = reader.ReadToEnd();
                //Closing the reader closes the response, which frees the connection for the next call.
                reader.Close();
            }
            catch (WebException exception)
            {
                // Response is null when no reply arrived at all (a timeout or DNS failure); the
                // WebException itself then goes to the caller.
                if (exception.Response == null)
                {
                    throw;
                }
                reader = new StreamReader(exception.Response.GetResponseStream());
                response = reader.ReadToEnd();
                reader.Close();
            }

            //Load the contents of the response into an xml document
            XmlDocument responseDocument = new XmlDocument();
            // An empty response string makes LoadXml throw an XmlException.
            responseDocument.LoadXml(response);


            return responseDocument;



        }
    }
}
