// Starts the stand-ins for local runs: Stubs.exe <mandrill port> <api key>
using System;
using System.Threading;

namespace Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            new MandrillStub(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("Mandrill API stand-in on http://127.0.0.1:{0}/api/1.0/", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
