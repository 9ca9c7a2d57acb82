// Stand-in for the remote SAM server (a SOAP 1.1 web service that holds the SAM and can't be had
// here). It serves the two operations RavKavService calls, on the port and path of the
// development address. Open checks the request and opens a transaction for the card on a new
// channel; each RunTransactionWww takes the card's answer to the last APDU and sends the next:
// open session, the records that the transaction code writes (5 a contract, 9 a deleted contract,
// 13 a contract and the profile), computed from the token, and the close command 948e000004.
// Every answer is XML with one ROW: ChannelID (-1 once the transaction is over), inApduLength,
// inApduPtr (the APDU, or the outcome when ChannelID is -1) and FDate (the transaction's stamp).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace RemoteSam
{
    [ServiceContract(Namespace = "http://tempuri.org/")]
    public interface IRemoteSam
    {
        [OperationContract(Action = "http://tempuri.org/OpenTransactionGarvivanWWW")]
        [XmlSerializerFormat]
        string OpenTransactionGarvivanWWW(int StepNo, int TransCode, string token, int operatorId, long smartCardNumber, string cardDumpData, string server);

        [OperationContract(Action = "http://tempuri.org/RunTransactionWww")]
        [XmlSerializerFormat]
        string RunTransactionWww(int stepNo, int inApduLength, string inApduPtr, string fDate, long smartCardNumber);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RemoteSamServer : IRemoteSam
    {
        public const string CloseSession = "948e000004";

        private class Transaction
        {
            public int Channel;
            public string FDate;
            public int NextStep;
            public Queue<string> Apdus;
        }

        private readonly Dictionary<long, Transaction> open = new Dictionary<long, Transaction>();
        private int lastChannel;

        public string OpenTransactionGarvivanWWW(int StepNo, int TransCode, string token, int operatorId, long smartCardNumber, string cardDumpData, string server)
        {
            Console.WriteLine("Open: card " + smartCardNumber + ", transaction code " + TransCode);
            if (string.IsNullOrEmpty(token))
                return Row(-1, "Missing token", "");
            if (smartCardNumber <= 0)
                return Row(-1, "Invalid smart card number " + smartCardNumber, "");
            if (!Regex.IsMatch(cardDumpData ?? "", "^([0-9a-fA-F]{2})+$"))
                return Row(-1, "Missing or invalid card dump", "");
            if (TransCode != 5 && TransCode != 9 && TransCode != 13)
                return Row(-1, "Unknown transaction code " + TransCode, "");

            var contract = Record(token, "contract", smartCardNumber);
            var apdus = new List<string> { "948a8b3804" + Record(token, "challenge", smartCardNumber).Substring(0, 8) + "04" };
            if (TransCode == 13)
                apdus.Add("94dc013c1d" + Record(token, "profile", smartCardNumber));
            apdus.Add("94dc01441d" + (TransCode == 9 ? new string('0', 58) : contract));
            apdus.Add(CloseSession);

            var transaction = new Transaction { Channel = Interlocked.Increment(ref lastChannel), FDate = DateTime.Now.ToString("yyyyMMddHHmmssfff"), NextStep = StepNo + 1, Apdus = new Queue<string>(apdus) };
            lock (open)
                open[smartCardNumber] = transaction;
            return Row(transaction.Channel, transaction.Apdus.Dequeue(), transaction.FDate);
        }

        public string RunTransactionWww(int stepNo, int inApduLength, string inApduPtr, string fDate, long smartCardNumber)
        {
            Console.WriteLine("Run: card " + smartCardNumber + ", step " + stepNo + ", card answered " + inApduPtr);
            Transaction transaction;
            lock (open)
            {
                if (!open.TryGetValue(smartCardNumber, out transaction) || transaction.FDate != fDate || transaction.NextStep != stepNo)
                    return Row(-1, "No open transaction for card " + smartCardNumber + " at step " + stepNo, fDate);
                transaction.NextStep++;
                var statusWord = inApduPtr == null || inApduPtr.Length < 4 ? "" : inApduPtr.Substring(inApduPtr.Length - 4);
                if (statusWord != "9000" || transaction.Apdus.Count == 0)
                {
                    open.Remove(smartCardNumber);
                    return Row(-1, statusWord, fDate);
                }
                return Row(transaction.Channel, transaction.Apdus.Dequeue(), fDate);
            }
        }

        // 29 bytes (a record) computed from the token, what they are for and the card.
        private static string Record(string token, string purpose, long smartCardNumber)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(token + ":" + purpose + ":" + smartCardNumber));
                return string.Concat(hash.Take(29).Select(b => b.ToString("x2")));
            }
        }

        private static string Row(int channel, string apdu, string fDate)
        {
            var row = new XElement("ROW", new XAttribute("ChannelID", channel), new XAttribute("inApduLength", channel == -1 ? 0 : apdu.Length / 2),
                new XAttribute("inApduPtr", apdu), new XAttribute("FDate", fDate));
            return new XElement("ROWS", row).ToString(SaveOptions.DisableFormatting);
        }

        private static void Main(string[] args)
        {
            var address = args.Length > 0 ? args[0] : "http://remotesam-dev.example:3321/RemoteSam.asmx";
            var host = new ServiceHost(new RemoteSamServer());
            host.AddServiceEndpoint(typeof(IRemoteSam), new BasicHttpBinding { HostNameComparisonMode = HostNameComparisonMode.Exact }, address);
            host.Open();
            Console.WriteLine("Remote SAM stand-in listens at " + address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
