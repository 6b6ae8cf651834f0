using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EasyEmailForMandrill;
using MimeKit;
using Stubs;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the stand-ins once for the test run, on the test ports of App.config.
    /// </summary>
    static class Servers
    {
        public static readonly MandrillStub Mandrill = StartMandrill();
        public static readonly SqlServerStub SqlServer = StartSqlServer();
        static Process smtpServer;
        static readonly string MailDir = StartSmtp();

        static MandrillStub StartMandrill()
        {
            var stub = new MandrillStub(5081, "test-key");
            stub.Start();
            return stub;
        }

        static SqlServerStub StartSqlServer()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            var stub = new SqlServerStub(14331, new[] { Path.Combine(folder, "EasyEmail_EmailTemplates.sql"), Path.Combine(folder, "TemplateRows.sql") });
            stub.Start();
            return stub;
        }

        /// <summary>
        /// Starts Debian's aiosmtpd as the SMTP server, storing each mail it receives in a maildir. It stops
        /// when its standard input closes, that is when the test process ends.
        /// </summary>
        static string StartSmtp()
        {
            string mailDir = Path.Combine(Path.GetTempPath(), "easyemail-tests-" + Guid.NewGuid().ToString("N"));
            string script = "import sys; from aiosmtpd.controller import Controller; from aiosmtpd.handlers import Mailbox; "
                + "c = Controller(Mailbox(sys.argv[1]), hostname='127.0.0.1', port=2526); c.start(); print('ready', flush=True); sys.stdin.read(); c.stop()";
            smtpServer = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-c \"" + script + "\" " + mailDir)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            if (smtpServer.StandardOutput.ReadLine() != "ready")
            {
                throw new Exception("The SMTP server did not start.");
            }
            return mailDir;
        }

        /// <summary>
        /// The message object that reached the Mandrill stand-in for the first recipient of a send.
        /// </summary>
        public static Dictionary<string, object> Arrived(EasyEmailResponse response)
        {
            return (Dictionary<string, object>)Mandrill.SentRequest(response.EmailSent[0].ID)["message"];
        }

        /// <summary>
        /// The files of the mails that the SMTP server received since the last ClearMail.
        /// </summary>
        public static string[] MailFiles()
        {
            return Directory.GetFiles(Path.Combine(MailDir, "new"));
        }

        public static List<MimeMessage> ReceivedMail()
        {
            return MailFiles().Select(path => MimeMessage.Load(path)).ToList();
        }

        public static void ClearMail()
        {
            foreach (string mail in MailFiles())
            {
                File.Delete(mail);
            }
        }

        public static string TempFile(string name, string text)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Runs a static method in a new AppDomain whose config file holds only the given sections, and
        /// returns what the method stored with AppDomain.CurrentDomain.SetData("result", ...).
        /// </summary>
        public static string RunWithConfig(string sections, CrossAppDomainDelegate method)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string config = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(config, "<configuration>" + sections + "</configuration>");
            AppDomain domain = AppDomain.CreateDomain("settings", null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = config });
            try
            {
                domain.DoCallBack(method);
                return (string)domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }
    }
}
