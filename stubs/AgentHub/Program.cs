// Stand-in for the data-agent hub and its agents, for trying and testing the library; not the hub itself.
using System;
using System.Linq;
using System.Threading;

namespace AgentHub
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: mono AgentHub.exe <settings file> <address> [<address>...]");
                return 1;
            }

            Hub hub = new Hub(args[0]);
            hub.Start(args.Skip(1).ToArray());
            Console.CancelKeyPress += (sender, e) => hub.Dispose();
            Console.WriteLine("AgentHub stand-in listening on " + string.Join(" ", args.Skip(1)));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
