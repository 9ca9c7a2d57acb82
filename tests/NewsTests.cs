/*
 * Checks the service's WebSocket news channel with a minimal RFC 6455 client over TLS, and how
 * hot-plugging readers and cards changes what that channel pushes. Each NewsClient performs the
 * upgrade handshake in its constructor, then a background thread parses incoming frames into two
 * lists guarded by one lock; tests poll those lists through Service.Eventually. The echo test
 * needs two clients to show each message reaches all of them. The hot-plug test adds and removes
 * reader and card folders one at a time and waits for the matching state text after each step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RavKav.Tests
{
    /// <summary>The WebSocket news and the hot-plug refresh that feeds it.</summary>
    public class NewsTests
    {
        /// <summary>
        /// A browser's socket (RFC 6455 over TLS, trusting the certificate the service ships):
        /// every message received is kept in Texts or Binaries.
        /// </summary>
        private sealed class NewsClient : IDisposable
        {
            /// <summary>
            /// Connects in the field initializer, before the constructor body wraps this socket in
            /// TLS.
            /// </summary>
            private readonly TcpClient tcp = new TcpClient("local.example", 9393);
            private readonly SslStream stream;
            public readonly List<string> Texts = new List<string>();
            public readonly List<byte[]> Binaries = new List<byte[]>();

            public NewsClient()
            {
                // The callback accepts a server certificate only when its hash equals that of the
                // pfx copied next to the tests, whatever the chain errors say.
                var shipped = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local.example.pfx")).GetCertHashString();
                stream = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) => certificate.GetCertHashString() == shipped);
                stream.AuthenticateAsClient("local.example");
                var upgrade = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: local.example:9393\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                    "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
                stream.Write(upgrade, 0, upgrade.Length);
                var response = new StringBuilder();
                // Reads one byte at a time up to the blank line, so no byte of a later frame is
                // consumed by the handshake.
                while (!response.ToString().EndsWith("\r\n\r\n"))
                    response.Append((char)stream.ReadByte());
                Assert.StartsWith("HTTP/1.1 101", response.ToString());
                // The expected accept value is fixed because the request always sends the same
                // Sec-WebSocket-Key.
                Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", response.ToString());
                // Background thread, so a receiver still blocked in Read never keeps the test
                // process alive.
                new Thread(Receive) { IsBackground = true }.Start();
            }

            public void Send(string text)
            {
                Send(1, Encoding.UTF8.GetBytes(text));
            }

            public void Send(byte[] data)
            {
                Send(2, data);
            }

            public bool Got(string text)
            {
                lock (Texts)
                    return Texts.Contains(text);
            }

            /// <summary>
            /// Client frames must be masked: the first byte sets FIN with the opcode and the second
            /// sets the mask bit with the length, which holds only payloads up to 125 bytes in this
            /// form.
            /// </summary>
            private void Send(int opcode, byte[] payload)
            {
                var mask = new byte[] { 0x12, 0x34, 0x56, 0x78 };
                var frame = new byte[] { (byte)(0x80 | opcode), (byte)(0x80 | payload.Length) }.Concat(mask)
                    .Concat(payload.Select((b, i) => (byte)(b ^ mask[i % 4]))).ToArray();
                stream.Write(frame, 0, frame.Length);
            }

            /// <summary>
            /// Stream.Read may return fewer bytes than asked, so this loops until count bytes
            /// arrive; a zero-byte read means the connection closed.
            /// </summary>
            private byte[] Read(int count)
            {
                var buffer = new byte[count];
                for (int read = 0, got; read < count; read += got)
                    if ((got = stream.Read(buffer, read, count - read)) == 0)
                        throw new EndOfStreamException();
                return buffer;
            }

            /// <summary>
            /// Runs until any exception, which is how Dispose closing the socket ends it; no mask
            /// key is read, so server frames are taken as unmasked.
            /// </summary>
            private void Receive()
            {
                try
                {
                    while (true)
                    {
                        var head = Read(2);
                        // A length byte of 126 means a 16-bit big-endian length follows: bytes
                        // 0x01 0x2C give 300.
                        int length = head[1] == 126 ? Read(2).Aggregate(0, (total, b) => (total << 8) | b) : head[1];
                        var message = Read(length);
                        // The Texts lock also guards Binaries, so readers of either list must take
                        // it.
                        lock (Texts)
                        {
                            // Opcode 1 is text; every other opcode, binary included, lands in
                            // Binaries.
                            if ((head[0] & 0x0F) == 1)
                                Texts.Add(Encoding.UTF8.GetString(message));
                            else
                                Binaries.Add(message);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            public void Dispose()
            {
                tcp.Close();
            }
        }

        [Fact]
        public void Messages_AreEchoedToEveryClient()
        {
            using (new Service())
            {
                Service.Get("ServiceStateGetRest");
                using (var sender = new NewsClient())
                using (var other = new NewsClient())
                {
                    // Gives the server time to register both sockets before anything is sent.
                    Thread.Sleep(500);
                    sender.Send("hello");
                    sender.Send(new byte[] { 1, 2, 3 });
                    // Both the sender and the other client must get the reply, which carries the
                    // text reversed.
                    Service.Eventually(() => other.Got("Server: Echo: olleh") && sender.Got("Server: Echo: olleh"));
                    // Locks Texts because that lock, not Binaries, guards the binary list.
                    Service.Eventually(() => { lock (other.Texts) return other.Binaries.Any(b => b.SequenceEqual(new byte[] { 1, 2, 3 })); });
                }
            }
        }

        [Fact]
        public void HotPlug_PushesTheNewState()
        {
            using (var service = new Service())
            {
                Service.Get("VersionDetailsGetRest/1");
                Service.Get("SmartCardReadersGetAllRest");
                using (var browser = new NewsClient())
                {
                    Thread.Sleep(500);
                    // Selecting reader 0 with the card inserted must push the card-present state.
                    Service.Post("SmartCardReaderSelectRest/0");
                    Service.Eventually(() => browser.Got("NewState::SmartcardIsInTheReader"));

                    // A reader plugged while a REST call holds the reader (a select does for a second): the refresh waits for it.
                    Service.Post("SetDebugModeRest/1");
                    // The select runs in the background so a second reader can be plugged while it
                    // still holds the reader.
                    var select = Task.Run(() => Service.Post("SmartCardReaderSelectRest/0"));
                    Thread.Sleep(500);
                    // Turns the trailing " 0" of the reader name into " 1", giving a second,
                    // distinct reader.
                    var other = Service.Scm.Replace(" 0", " 1");
                    service.AddReader(other, "1", false);
                    select.Wait();
                    Func<string[]> readerUse = () => service.LogEntries().Where(entry => entry.Contains("Dbg: SmartCardReaderSelect OK") || entry.Contains("Dbg: Done SmartCardNumberGet")).ToArray();
                    // Exactly two entries are expected, and the select must come first, showing
                    // the plug refresh waited for the select to finish.
                    Service.Eventually(() => readerUse().Length == 2);
                    Assert.Contains("SmartCardReaderSelect OK", readerUse()[0]);
                    Directory.Delete(Path.Combine(service.Readers, other), true);

                    Directory.Delete(service.Card(), true);
                    Service.Eventually(() => browser.Got("NewState::NoSmartcardIsInTheReader"));
                    // Clearing drops the earlier card-present text, so the next check sees only
                    // the state pushed after reinsertion.
                    lock (browser.Texts)
                        browser.Texts.Clear();
                    service.InsertCard();
                    Service.Eventually(() => browser.Got("NewState::SmartcardIsInTheReader"));

                    // Removing the whole reader folder must push the no-reader state, and the REST
                    // state must agree.
                    Directory.Delete(Path.Combine(service.Readers, Service.Scm), true);
                    Service.Eventually(() => browser.Got("NewState::NoSmartCardReaderIsConnected"));
                    Assert.Equal("NoSmartCardReaderIsConnected", Service.Get("ServiceStateGetRest"));
                }
            }
        }
    }
}
