/*
 * Opens RavKavServiceHost at the RestAddress and InternalAddress appSettings, falling back to
 * localhost ports 8733 and 8734, then blocks the main thread forever so both endpoints keep
 * serving.
 */
using System;
using System.Configuration;
using System.Threading;
using RavKavLib.Services;

namespace RavKavSvc
{
    /// <summary>
    /// Starts RavKavService at the addresses of the program's .config and runs until stopped.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var restAddress = new Uri(ConfigurationManager.AppSettings["RestAddress"] ?? "http://localhost:8733/RavKavService/");
            var internalAddress = new Uri(ConfigurationManager.AppSettings["InternalAddress"] ?? "net.tcp://localhost:8734/RavKavService/");
            using (RavKavServiceHost.Open(restAddress, internalAddress))
            {
                Console.WriteLine("RavKavService listens at " + restAddress + " and " + internalAddress);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
