/*
 * xUnit tests that drive RavKavService end to end through its REST routes, and once through the
 * NetTcp contract, against readers and cards that are folders on disk. Each test runs inside a
 * Service, whose disposal ends the run; plain new Service() gives a reader named Service.Scm
 * holding a card, and Service(false) is used where a test adds its own readers. A test unplugs a
 * reader or pulls a card by deleting its folder, then checks what the next route answers.
 * Service.Open must come before any route that needs an opened card.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Newtonsoft.Json.Linq;
using RavKavLib;
using Xunit;

namespace RavKav.Tests
{
    public class CardReaderTests
    {
        [Fact]
        public void VersionDetails_TellsTheEngineAndTheRunMode()
        {
            using (new Service())
            {
                // A key other than the development one reports Production; only the development
                // key switches the run mode that ends the answer.
                var version = Service.Get("VersionDetailsGetRest/1234");
                Assert.Contains("reader engine stand-in", version);
                Assert.EndsWith("ServiceRunMode=Production", version);
                Assert.EndsWith("ServiceRunMode=Development", Service.Get("VersionDetailsGetRest/YOUR_DEV_MODE_KEY"));
            }
        }

        [Fact]
        public void ReadersGetAll_ListsTheReadersAndTellsWhichKind()
        {
            using (var service = new Service())
            {
                Assert.Equal(Service.Scm, Service.Get("SmartCardReadersGetAllRest"));
                Assert.Equal("GarvivanSmartCardReaderIsConnected", Service.Get("ServiceStateGetRest"));
                service.AddReader("Other Reader 0", "1", false);
                // Deleting a reader's folder unplugs it: with only the other reader left, the
                // state names the other kind, and with no folder at all the list is empty.
                Directory.Delete(Path.Combine(service.Readers, Service.Scm), true);
                Assert.Equal("Other Reader 0", Service.Get("SmartCardReadersGetAllRest"));
                Assert.Equal("OtherSmartCardReaderIsConnected", Service.Get("ServiceStateGetRest"));
                Directory.Delete(Path.Combine(service.Readers, "Other Reader 0"), true);
                Assert.Equal("", Service.Get("SmartCardReadersGetAllRest"));
                Assert.Equal("NoSmartCardReaderIsConnected", Service.Get("ServiceStateGetRest"));
            }
        }

        [Fact]
        public void SelectAndOpen_ReachTheReaderTheyName()
        {
            using (var service = new Service(false))
            {
                service.AddReader("Reader A", "111", true);
                service.AddReader("Reader B", "222", true);
                // Readers are listed in name order, so Open reaches Reader A (111) first and index
                // 1 is Reader B (222).
                Service.Open();
                Assert.Equal("111", Service.Get("SmartCardReaderGetSerialNumberRest"));
                Service.Post("SmartCardOpenRest/1");
                Assert.Equal("222", Service.Get("SmartCardReaderGetSerialNumberRest"));
                // SmartCardOpenSelected keeps the reader that was opened last, so the serial stays
                // 222.
                Service.Get("SmartCardOpenSelectedRest");
                Assert.Equal("222", Service.Get("SmartCardReaderGetSerialNumberRest"));
            }
        }

        [Fact]
        public void CardNumber_PresenceAndState_FollowTheCard()
        {
            using (var service = new Service())
            {
                // The card number is -1 before any card is opened and 0 once the opened card's
                // folder is gone.
                Assert.Equal("-1", Service.Get("SmartCardNumberGetRest"));
                Service.Open();
                Assert.Equal(Service.CardNumber, Service.Get("SmartCardNumberGetRest"));
                Assert.Equal("True", Service.Get("SmartCardIsPresentRest"));
                Assert.Equal("SmartcardIsInTheReader", Service.Get("ServiceStateGetRest"));
                Directory.Delete(service.Card(), true);
                Assert.Equal("0", Service.Get("SmartCardNumberGetRest"));
                Assert.Equal("False", Service.Get("SmartCardIsPresentRest"));
                Assert.Equal("NoSmartcardIsInTheReader", Service.Get("ServiceStateGetRest"));
            }
        }

        [Fact]
        public void CardRecords_AreReadFromTheCard()
        {
            using (var service = new Service())
            {
                Service.Open();
                // Each JSON answer must equal the matching file in the card folder exactly, so the
                // service passes the records on without reformatting them.
                Assert.Equal(File.ReadAllText(Path.Combine(service.Card(), "CardAndHolderData.json")), Service.Get("SmartCardAndHolderDetailsGetRest"));
                Assert.Equal(File.ReadAllText(Path.Combine(service.Card(), "CardContractsData.json")), Service.Get("SmartCardConractsGetAllRest"));
                Assert.Equal(File.ReadAllText(Path.Combine(service.Card(), "CardTransactions.json")), Service.Get("SmartCardTransactionsGetAllRest"));
                Assert.Equal(File.ReadAllText(Path.Combine(service.Card(), "SmartCardCountersValues.json")), Service.Get("SmartCardCountersGetAllRest"));
            }
        }

        [Fact]
        public void Dump_JoinsEveryRecordInOrder()
        {
            using (new Service())
            {
                Service.Open();
                // The expected dump depends on the record files in the default card folder and
                // changes if they change.
                Assert.Equal("e1c1c2d1f10a", Service.Get("SmartCardGetDumpRest"));
            }
        }

        [Fact]
        public void WriteData_SendsAWellFormedApduToTheCard()
        {
            using (var service = new Service())
            {
                Service.Open();
                // Length 5 matches the 5-byte APDU 00b2010c1d (ten hex digits), so the write
                // succeeds, the card answers with status 9000, and the APDU is logged once.
                var written = JObject.Parse(Service.Post("SmartCardWriteDataRest/5/00b2010c1d"));
                Assert.Equal("0", (string)written["WriteStatus"]);
                Assert.EndsWith("9000", (string)written["OutData"]);
                Assert.Equal(new[] { "00b2010c1d" }, service.ApduLog());

                Assert.NotEqual("0", (string)JObject.Parse(Service.Post("SmartCardWriteDataRest/6/00b2010c1d"))["WriteStatus"]);
                Assert.NotEqual("0", (string)JObject.Parse(Service.Post("SmartCardWriteDataRest/5/00b2010cxx"))["WriteStatus"]);
                // A wrong length (6) or non-hex data is refused before it reaches the card, so the
                // log still holds a single APDU.
                Assert.Single(service.ApduLog());
                Directory.Delete(service.Card(), true);
                // With the card folder removed, even a well-formed write fails.
                Assert.NotEqual("0", (string)JObject.Parse(Service.Post("SmartCardWriteDataRest/5/00b2010c1d"))["WriteStatus"]);
            }
        }

        [Fact]
        public void EngineState_AndDebugMode()
        {
            using (var service = new Service())
            {
                Service.Open();
                Service.Get("SmartCardReaderGetSerialNumberRest");
                Assert.Equal("ReaderSerialNumber: OK", Service.Get("GetLastSCEngineStateRest"));

                // Counts only the debug entries for SmartCardReadersGetAllRest, so the calls in
                // between add nothing.
                Func<int> debugEntries = () => service.LogEntries().Count(entry => entry.Contains("Dbg: In RavKavService::SmartCardReadersGetAllRest"));
                Service.Get("SmartCardReadersGetAllRest");
                Assert.Equal(0, debugEntries());
                Service.Post("SetDebugModeRest/1");
                Service.Get("SmartCardReadersGetAllRest");
                // Debug entries are written only while debug mode is 1: the count rises once after
                // SetDebugModeRest/1 and stays at 1 after SetDebugModeRest/0.
                Assert.Equal(1, debugEntries());
                Service.Post("SetDebugModeRest/0");
                Service.Get("SmartCardReadersGetAllRest");
                Assert.Equal(1, debugEntries());
            }
        }

        [Fact]
        public void CloseAndDisconnect_LetGoOfTheCardAndTheReader()
        {
            using (new Service())
            {
                Service.Open();
                Service.Post("SmartCardCloseRest");
                // The first state read after closing reports no card and the next one finds the
                // card again, so the order of these two asserts matters.
                Assert.Equal("NoSmartcardIsInTheReader", Service.Get("ServiceStateGetRest"));
                Assert.Equal("SmartcardIsInTheReader", Service.Get("ServiceStateGetRest"));
                Service.Post("DisconnectFromCardReaderRest");
                Assert.Equal("NoSmartCardReaderIsConnected", Service.Get("ServiceStateGetRest"));
            }
        }

        [Fact]
        public void Restart_EndsTheProcessForTheServiceManager()
        {
            using (var service = new Service())
            {
                try
                {
                    // The process may end before it replies, so the AggregateException from Post
                    // is expected and ignored.
                    Service.Post("RestartServiceRest");
                }
                catch (AggregateException)
                {
                }
                Assert.True(service.Process.WaitForExit(10000));
                // Success is the process exiting with code 1 within ten seconds.
                Assert.Equal(1, service.Process.ExitCode);
            }
        }

        [Fact]
        public void InternalContract_AnswersAsTheRestRoutes()
        {
            using (new Service())
            {
                // The address must equal the InternalAddress that the service under test listens
                // on, here Program's default.
                var factory = new ChannelFactory<IRavKavService>(new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:8734/RavKavService/");
                var client = factory.CreateChannel();
                Assert.EndsWith("ServiceRunMode=Production", client.VersionDetailsGet("1"));
                // Reader 0 is the default Scm reader, whose card number the contract must return
                // as a long.
                client.SmartCardReaderSelect(0);
                Assert.Equal(long.Parse(Service.CardNumber), client.SmartCardNumberGet());
                Assert.Equal(Service.Get("SmartCardGetDumpRest"), client.SmartCardGetDump());
                factory.Close();
            }
        }

        [Fact]
        public void Log_HoldsTheServiceEntries()
        {
            using (var service = new Service())
            {
                Service.Get("SmartCardReadersGetAllRest");
                // The log must already hold the service's initialization entry after the first
                // request.
                Assert.Contains(service.LogEntries(), entry => entry.Contains("RavKavService, Initialized"));
            }
        }
    }
}
