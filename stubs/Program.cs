// Starts the stand-ins for local runs: Stubs.exe <mandrill port> <api key> [<sql server port> <file.sql>...]
using System;
using System.Linq;
using System.Threading;

namespace Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            new MandrillStub(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("Mandrill API stand-in on http://127.0.0.1:{0}/api/1.0/", args[0]);
            if (args.Length > 2)
            {
                new SqlServerStub(int.Parse(args[2]), args.Skip(3)).Start();
                Console.WriteLine("SQL Server stand-in on 127.0.0.1,{0}", args[2]);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
