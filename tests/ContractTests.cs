/*
 * Drives the service's contract-writing routes against a running remote SAM process, then checks
 * the JSON each route answers and the APDUs the card folder logs. Open() gives every test the same
 * starting sequence: service process, SAM process, version, reader list and a selected reader 0.
 * The failure test then breaks one thing at a time in a fixed order, from an empty token through a
 * card log that cannot be written, a SAM that dies mid-transaction and the production version, to
 * a removed card, so each case inherits the state the previous one left.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RavKav.Tests
{
    /// <summary>Contract writing through the remote SAM stand-in, in development mode.</summary>
    public class ContractTests
    {
        /// <summary>
        /// Starts the SAM before the Open calls, and its port is polled first, so the selected
        /// reader can reach it before any contract route runs; the key is passed as the version
        /// route segment.
        /// </summary>
        private static Service Open()
        {
            var service = new Service();
            service.StartRemoteSam();
            Service.Open("YOUR_DEV_MODE_KEY");
            return service;
        }

        /// <summary>
        /// The APDU count is also how the test tells the write-with-profile route apart: only that
        /// route expects four APDUs and a StatusDesc built from its own OpenTrStatus.
        /// </summary>
        [Theory]
        [InlineData("SmartCardWriteContractRest", 3)]
        [InlineData("SmartCardContractDeleteRest", 3)]
        [InlineData("SmartCardWriteContractAndProfileRest", 4)]
        public void Contract_IsWrittenThroughTheSamTransaction(string route, int apdus)
        {
            using (var service = Open())
            {
                var result = Service.Contract(route, "token-1");
                Assert.Equal("Success", (string)result["Status"]);
                // For four APDUs the expected text is "900" plus OpenTrStatus, so an OpenTrStatus
                // of "0" must give "9000"; the other routes must give "9000" outright.
                Assert.Equal(apdus == 4 ? "900" + result["OpenTrStatus"] : "9000", (string)result["StatusDesc"]);
                Assert.Equal("0", (string)result["WriteStatus"]);
                var log = service.ApduLog();
                Assert.Equal(apdus, log.Length);
                // Every route must open with an APDU beginning 948a and end with exactly
                // 948e000004, whatever comes in between.
                Assert.StartsWith("948a", log[0]);
                Assert.Equal("948e000004", log.Last());
            }
        }

        [Fact]
        public void Contract_FailsWithTheReason()
        {
            using (var service = Open())
            {
                var refused = Service.Contract("SmartCardWriteContractRest", "");
                Assert.Equal("Fail", (string)refused["Status"]);
                Assert.Equal("Missing token", (string)refused["StatusDesc"]);

                // A directory where the card's apdu.log file goes makes the APDU log unwritable,
                // and the route must then report the code 6581 as StatusDesc.
                Directory.CreateDirectory(Path.Combine(service.Card(), "apdu.log"));
                var cardError = Service.Contract("SmartCardWriteContractRest", "token-1");
                Assert.Equal("Fail", (string)cardError["Status"]);
                Assert.Equal("6581", (string)cardError["StatusDesc"]);
                Directory.Delete(Path.Combine(service.Card(), "apdu.log"));

                // apdu.log as a pipe holds each APDU until it is read: the SAM goes away before the close is run.
                var apduPipe = Path.Combine(service.Card(), "apdu.log");
                // mkfifo turns apdu.log into a named pipe, so each logged APDU blocks the writer
                // until this test reads it.
                Process.Start("mkfifo", "\"" + apduPipe + "\"").WaitForExit();
                var closeFails = Task.Run(() => Service.Contract("SmartCardWriteContractRest", "token-1"));
                // Two reads let the first two APDUs through; the closing APDU then waits in the
                // pipe while the SAM is killed.
                File.ReadAllText(apduPipe);
                File.ReadAllText(apduPipe);
                Thread.Sleep(1000);
                service.StopRemoteSam();
                // Reading the close releases the blocked call, which by then finds no SAM and
                // fails with a RunTransactionWww description.
                Assert.Equal("948e000004\n", File.ReadAllText(apduPipe));
                Assert.Equal("Fail", (string)closeFails.Result["Status"]);
                Assert.StartsWith("SendToSmartCard::RunTransactionWww", (string)closeFails.Result["RunStatusDesc"]);

                // After the version call with production, the open-transaction step is expected to
                // fail instead.
                Service.Get("VersionDetailsGetRest/production");
                var unreachable = Service.Contract("SmartCardWriteContractRest", "token-1");
                Assert.Equal("Fail", (string)unreachable["Status"]);
                Assert.StartsWith("Error: SendToSmartCard::OpenTransactionGarvivanWWW", (string)unreachable["StatusDesc"]);

                // With the card folder gone, the route must refuse with an invalid card number.
                Directory.Delete(service.Card(), true);
                var noCard = Service.Contract("SmartCardWriteContractRest", "token-1");
                Assert.Equal("Fail", (string)noCard["Status"]);
                Assert.Contains("invalid SmartCardNumber", (string)noCard["StatusDesc"]);
            }
        }
    }
}
