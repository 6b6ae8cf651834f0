using System;
using System.IO;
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

        static MandrillStub StartMandrill()
        {
            var stub = new MandrillStub(5081, "test-key");
            stub.Start();
            return stub;
        }

        /// <summary>
        /// Runs a static method in a new AppDomain whose config holds only the given appSettings, and
        /// returns what the method stored with AppDomain.CurrentDomain.SetData("result", ...).
        /// </summary>
        public static string RunWithSettings(string appSettings, CrossAppDomainDelegate method)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string config = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(config, "<configuration><appSettings>" + appSettings + "</appSettings></configuration>");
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
