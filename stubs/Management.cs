// Stand-in for System.Management's WMI event watching, which does not run under Mono: a watcher
// for "Win32_DeviceChangeEvent WHERE EventType = 2" (arrival) or "= 3" (removal) raises
// EventArrived when a simulated reader is plugged in or unplugged.
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using RavKav.Stubs;

namespace System.Management
{
    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementEventWatcher
    {
        public event EventArrivedEventHandler EventArrived;

        public WqlEventQuery Query { get; set; }

        public void Start()
        {
            int eventType = int.Parse(Regex.Match(Query.QueryString, @"EventType\s*=\s*(\d+)").Groups[1].Value);
            var before = ReaderSimulation.Readers();
            new Thread(() => Watch(eventType, before)) { IsBackground = true }.Start();
        }

        private void Watch(int eventType, string[] before)
        {
            while (true)
            {
                Thread.Sleep(200);
                var now = ReaderSimulation.Readers();
                bool arrived = now.Except(before).Any(), removed = before.Except(now).Any();
                before = now;
                if ((eventType == 2 && arrived) || (eventType == 3 && removed))
                    EventArrived?.Invoke(this, new EventArrivedEventArgs());
            }
        }
    }
}
