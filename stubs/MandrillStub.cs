// Stand-in for the Mandrill HTTP API, so that the library can be run and tested on a machine that cannot
// reach the real service. An HttpListener answers the library's POSTs to .../api/1.0/<group>/<call>.xml in
// the XML shape the library reads, keeps templates and sent messages in memory, checks the API key and
// prints each call with its JSON body on standard output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;

namespace Stubs
{
    public class MandrillStub
    {
        static readonly string[] TemplateFields = { "name", "code", "subject", "from_email", "from_name", "text" };

        readonly HttpListener listener = new HttpListener();
        readonly string key;
        readonly string createdAt = Now();
        readonly Dictionary<string, Dictionary<string, object>> templates = new Dictionary<string, Dictionary<string, object>>();
        readonly List<Dictionary<string, object>> messages = new List<Dictionary<string, object>>();
        readonly object sync = new object();

        public MandrillStub(int port, string key)
        {
            this.key = key;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The request of a recorded send, as the library posted it, found by the id that the send was given.
        /// </summary>
        public Dictionary<string, object> SentRequest(string id)
        {
            lock (sync)
            {
                return (Dictionary<string, object>)messages.First(m => (string)m["_id"] == id)["request"];
            }
        }

        void Handle(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string call = context.Request.Url.AbsolutePath;
            Console.WriteLine("{0} {1}", call, body);

            var xml = new StringBuilder();
            XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Entitize });
            try
            {
                Dictionary<string, object> request;
                try
                {
                    request = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(body);
                    if (request == null)
                    {
                        throw new FormatException("The body is empty.");
                    }
                }
                catch (Exception ex)
                {
                    throw new ApiError(-2, "ValidationError", "The body is not a JSON object: " + ex.Message);
                }
                if (Text(request, "key") != key)
                {
                    throw new ApiError(-1, "Invalid_Key", "Invalid API key");
                }
                object result;
                lock (sync)
                {
                    result = Dispatch(Regex.Replace(call, @"^/api/1\.0/|\.xml$", ""), request);
                }
                writer.WriteStartElement("result");
                WriteValue(writer, result);
            }
            catch (Exception ex)
            {
                ApiError error = ex as ApiError ?? new ApiError(-2, "ValidationError", ex.Message);
                context.Response.StatusCode = 500;
                writer.WriteStartElement("error");
                WriteValue(writer, new Dictionary<string, object> { { "status", "error" }, { "code", error.Code }, { "name", error.Name }, { "message", error.Message } });
            }
            writer.WriteEndElement();
            writer.Flush();

            byte[] reply = Encoding.UTF8.GetBytes(xml.ToString());
            context.Response.ContentType = "application/xml; charset=utf-8";
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        object Dispatch(string call, Dictionary<string, object> request)
        {
            switch (call)
            {
                case "messages/send": return Send(request, null);
                case "messages/send-template": return Send(request, FindTemplate(Text(request, "template_name")));
                case "messages/info": return MessageInfo(Text(request, "id"));
                case "users/info": return UserInfo();
                case "templates/add": return AddTemplate(request);
                case "templates/update": return Save(FindTemplate(Text(request, "name")), request);
                case "templates/info": return FindTemplate(Text(request, "name"));
                case "templates/publish": return Publish(FindTemplate(Text(request, "name")));
                case "templates/delete":
                    Dictionary<string, object> template = FindTemplate(Text(request, "name"));
                    templates.Remove((string)template["name"]);
                    return template;
                // Only these nine calls exist in the stub; any other API call, which the real
                // service may support, fails here with a ValidationError.
                default: throw new ApiError(-2, "ValidationError", "Unknown API call " + call);
            }
        }

        object Send(Dictionary<string, object> request, Dictionary<string, object> template)
        {
            var message = request.ContainsKey("message") ? request["message"] as Dictionary<string, object> : null;
            if (message == null)
            {
                throw new ApiError(-2, "ValidationError", "You must specify a message value");
            }
            foreach (Dictionary<string, object> attachment in List(message, "attachments"))
            {
                try
                {
                    byte[] content = Convert.FromBase64String(Text(attachment, "content") ?? "");
                    Console.WriteLine("  attachment {0} ({1}): {2} bytes", Text(attachment, "name"), Text(attachment, "type"), content.Length);
                }
                catch (FormatException)
                {
                    throw new ApiError(-2, "ValidationError", "Attachment " + Text(attachment, "name") + " is not valid base64");
                }
            }

            var results = new List<object>();
            foreach (Dictionary<string, object> to in List(message, "to"))
            {
                string email = Text(to, "email");
                string status = Regex.IsMatch(email ?? "", @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? "sent" : "invalid";
                string id = Guid.NewGuid().ToString("N");
                messages.Add(new Dictionary<string, object>
                {
                    { "ts", DateTimeOffset.UtcNow.ToUnixTimeSeconds() }, { "_id", id }, { "sender", Text(message, "from_email") },
                    { "template", template == null ? null : template["name"] }, { "subject", Text(message, "subject") },
                    { "email", email }, { "state", status }, { "request", request }
                });
                results.Add(new Dictionary<string, object> { { "email", email }, { "status", status }, { "reject_reason", null }, { "_id", id } });
            }
            return results;
        }

        object MessageInfo(string id)
        {
            Dictionary<string, object> record = messages.FirstOrDefault(m => (string)m["_id"] == id);
            if (record == null)
            {
                throw new ApiError(11, "Unknown_Message", "No message exists with the id '" + id + "'");
            }
            var info = record.Where(field => field.Key != "request").ToDictionary(field => field.Key, field => field.Value);
            info["tags"] = new object[0];
            // Opens, clicks, tags, metadata, SMTP events and resends are always zero or empty,
            // since the stub delivers nothing; the real messages/info reports what happened to the
            // message.
            info["opens"] = 0;
            info["clicks"] = 0;
            info["metadata"] = new object[0];
            info["smtp_events"] = new object[0];
            info["opens_detail"] = new object[0];
            info["clicks_detail"] = new object[0];
            info["resends"] = new object[0];
            return info;
        }

        object UserInfo()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var periods = new Dictionary<string, long>
            {
                { "today", new DateTimeOffset(DateTime.UtcNow.Date).ToUnixTimeSeconds() }, { "last_7_days", now - 7 * 86400 },
                { "last_30_days", now - 30 * 86400 }, { "last_60_days", now - 60 * 86400 }, { "last_90_days", now - 90 * 86400 }, { "all_time", 0 }
            };
            var stats = new Dictionary<string, object>();
            foreach (var period in periods)
            {
                var inPeriod = messages.Where(m => (long)m["ts"] >= period.Value).ToList();
                var counts = new Dictionary<string, object>
                {
                    { "sent", inPeriod.Count(m => (string)m["state"] == "sent") },
                    { "rejects", inPeriod.Count(m => (string)m["state"] == "invalid") }
                };
                // Only the sent and reject counts come from the stored messages; bounces,
                // complaints, unsubscribes, opens and clicks are always 0, unlike the real account
                // statistics.
                foreach (string never in new[] { "hard_bounces", "soft_bounces", "complaints", "unsubs", "opens", "unique_opens", "clicks", "unique_clicks" })
                {
                    counts[never] = 0;
                }
                stats[period.Key] = counts;
            }
            // The account is fixed, unlike the real users/info: username and public id are always
            // "stub", reputation, hourly quota and backlog are 0, and created_at is when this stub
            // object was made.
            return new Dictionary<string, object>
            {
                { "username", "stub" }, { "created_at", createdAt }, { "public_id", "stub" }, { "reputation", 0 },
                { "hourly_quota", 0 }, { "backlog", 0 }, { "stats", stats }
            };
        }

        object AddTemplate(Dictionary<string, object> request)
        {
            string name = Text(request, "name");
            if (string.IsNullOrEmpty(name) || templates.ContainsKey(name))
            {
                throw new ApiError(6, "Invalid_Template", "A template with name \"" + name + "\" already exists");
            }
            var template = new Dictionary<string, object>
            {
                { "slug", Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-") }, { "labels", new object[0] },
                { "created_at", Now() }, { "published_at", null }
            };
            foreach (string field in TemplateFields)
            {
                template[field] = null;
                template["publish_" + field] = null;
            }
            templates[name] = template;
            return Save(template, request);
        }

        Dictionary<string, object> Save(Dictionary<string, object> template, Dictionary<string, object> request)
        {
            foreach (string field in TemplateFields.Concat(new[] { "labels" }).Where(request.ContainsKey))
            {
                template[field] = request[field];
            }
            template["updated_at"] = Now();
            return true.Equals(request.ContainsKey("publish") ? request["publish"] : null) ? Publish(template) : template;
        }

        Dictionary<string, object> Publish(Dictionary<string, object> template)
        {
            foreach (string field in TemplateFields)
            {
                template["publish_" + field] = template[field];
            }
            template["published_at"] = Now();
            return template;
        }

        Dictionary<string, object> FindTemplate(string name)
        {
            Dictionary<string, object> template;
            if (name == null || !templates.TryGetValue(name, out template))
            {
                throw new ApiError(5, "Unknown_Template", "No such template \"" + name + "\"");
            }
            return template;
        }

        static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffff", CultureInfo.InvariantCulture);
        }

        static string Text(Dictionary<string, object> values, string name)
        {
            object value;
            return values.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        static IEnumerable List(Dictionary<string, object> values, string name)
        {
            object value;
            return values.TryGetValue(name, out value) && value is IEnumerable && !(value is string) ? (IEnumerable)value : new object[0];
        }

        /// <summary>
        /// Writes an object as the service's XML: a field an element, an array item a value element, null empty.
        /// </summary>
        static void WriteValue(XmlWriter writer, object value)
        {
            if (value is IDictionary<string, object>)
            {
                foreach (var field in (IDictionary<string, object>)value)
                {
                    writer.WriteStartElement(field.Key);
                    WriteValue(writer, field.Value);
                    writer.WriteEndElement();
                }
            }
            else if (value is IEnumerable && !(value is string))
            {
                foreach (object item in (IEnumerable)value)
                {
                    writer.WriteStartElement("value");
                    WriteValue(writer, item);
                    writer.WriteEndElement();
                }
            }
            else if (value is bool)
            {
                writer.WriteString((bool)value ? "true" : "false");
            }
            else if (value != null)
            {
                writer.WriteString(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        class ApiError : Exception
        {
            public int Code { get; private set; }
            public string Name { get; private set; }

            public ApiError(int code, string name, string message) : base(message)
            {
                Code = code;
                Name = name;
            }
        }
    }
}
