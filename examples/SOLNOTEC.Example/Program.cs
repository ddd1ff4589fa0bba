/*
 * The library's one short example. It plays the control system's part: answers the console's
 * "version" command, starts the debug switch, links the Flume driver to a server, prints what the
 * driver reports, syncs once and disposes. As the extension device that owns a UI, it also shows an
 * interlock button list.
 * Usage: SOLNOTEC.Example <server address> <client id> <client secret> <user name> <password>
 */
using System;
using System.Reflection;
using System.Threading;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.Example
{
    public class Program : ICPLLCOwner
    {
        /// <summary>Shows a UI value on the console.</summary>
        public void setUIValue(string item, string value) { Console.WriteLine("UI " + item + " = " + value); }

        public static int Main(string[] args)
        {
            if (args.Length != 5) { Console.WriteLine("usage: SOLNOTEC.Example <server address> <client id> <client secret> <user name> <password>"); return 2; }
            CrestronConsole.replies["version"] = "CpuVersion: 3.031.0015.013";
            Console.WriteLine("Controller OS version: " + SOLNOTECHomeVersion.version());

            using var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECFlume).Assembly, "Flume", false);
            debug.Start();

            using var flume = new SOLNOTECFlume() { baseUrl = args[0], pollingSeconds = 5 };
            flume.onAdd = sensor => Console.WriteLine("added:   " + sensor);
            flume.onUpdate = sensor => Console.WriteLine("updated: " + sensor);
            flume.onError = message => Console.WriteLine("error:   " + message);
            flume.onInvalidLogin = () => Console.WriteLine("invalid login");
            Console.WriteLine("Link: " + flume.Link(args[1], args[2], args[3], args[4]));
            flume.Sync();
            Thread.Sleep(2000);

            var list = new CPLLCSDKDeviceListInterlock(new Program(), new SOLNOTECListButtonsDevice(), "mode", 3);
            list.setMode("away");
            Console.WriteLine("Current mode: " + list.Current);
            return 0;
        }
    }
}
