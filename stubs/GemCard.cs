// Stand-in for the GemCard library (PC/SC card access; not served by any registry): lists the
// simulated readers and watches one reader's card, raising OnCardInserted / OnCardRemoved.
using System.Threading;
using RavKav.Stubs;

namespace GemCard
{
    public enum DISCONNECT
    {
        Unpower
    }

    public delegate void CardInsertedEventHandler(string reader);

    public delegate void CardRemovedEventHandler(string reader);

    public class CardNative
    {
        private CancellationTokenSource watch;

        public event CardInsertedEventHandler OnCardInserted;

        public event CardRemovedEventHandler OnCardRemoved;

        public string[] ListReaders()
        {
            return ReaderSimulation.Readers();
        }

        public void StartCardEvents(string reader)
        {
            StopCardEvents();
            var stop = watch = new CancellationTokenSource();
            bool hadCard = ReaderSimulation.HasCard(reader);
            new Thread(() => Watch(reader, hadCard, stop.Token)) { IsBackground = true }.Start();
        }

        public void StopCardEvents()
        {
            if (watch != null)
                watch.Cancel();
        }

        // Ends the connection to the card; the simulation holds none (the engine stand-in reads the card).
        public void Disconnect(DISCONNECT disposition)
        {
        }

        private void Watch(string reader, bool hadCard, CancellationToken stop)
        {
            while (!stop.WaitHandle.WaitOne(200))
            {
                bool hasCard = ReaderSimulation.HasCard(reader);
                if (hasCard == hadCard)
                    continue;
                hadCard = hasCard;
                if (hasCard)
                    OnCardInserted?.Invoke(reader);
                else
                    OnCardRemoved?.Invoke(reader);
            }
        }
    }
}
