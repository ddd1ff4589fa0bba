/*
 * Runs the stand-in Flume cloud: FlumeServer <prefix> <data file>, e.g.
 * FlumeServer http://127.0.0.1:8080/ sample.json. It runs until the process is stopped (Ctrl+C).
 */
using System;
using System.Threading;

namespace FlumeServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2) { Console.WriteLine("usage: FlumeServer <prefix> <data file>"); return 2; }
            using var cloud = new FlumeCloud(args[0], args[1]);
            cloud.Start();
            Console.WriteLine("Flume stand-in listening on " + args[0] + "; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
