// Stand-in for the Fleck WebSocket server (not served by any registry): an RFC 6455 server over
// TLS on the location's host and port, with the members RavKavService uses.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Fleck
{
    public enum LogLevel
    {
        Debug,
        Info
    }

    public static class FleckLog
    {
        public static LogLevel Level = LogLevel.Info;

        internal static void Debug(string message)
        {
            if (Level <= LogLevel.Debug)
                Console.WriteLine(DateTime.Now + " [Debug] " + message);
        }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<byte[]> OnBinary { get; set; }
        void Send(string message);
        void Send(byte[] message);
    }

    public class WebSocketServer
    {
        private readonly Uri location;
        private TcpListener listener;

        public WebSocketServer(string location)
        {
            this.location = new Uri(location);
        }

        public X509Certificate2 Certificate { get; set; }

        public bool RestartAfterListenError { get; set; }

        public void Start(Action<IWebSocketConnection> config)
        {
            var address = Dns.GetHostAddresses(location.Host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            listener = new TcpListener(address, location.Port);
            listener.Start();
            FleckLog.Debug("Server started at " + location + " (" + address + ")");
            new Thread(() => Accept(config)) { IsBackground = true }.Start();
        }

        private void Accept(Action<IWebSocketConnection> config)
        {
            while (true)
            {
                try
                {
                    var connection = new WebSocketConnection(listener.AcceptTcpClient());
                    config(connection);
                    new Thread(() => connection.Run(Certificate)) { IsBackground = true }.Start();
                }
                catch (Exception e)
                {
                    FleckLog.Debug("Listener failed: " + e.Message);
                    if (!RestartAfterListenError)
                        return;
                    listener.Stop();
                    listener.Start();
                }
            }
        }
    }

    internal class WebSocketConnection : IWebSocketConnection
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly TcpClient client;
        private readonly object sendLock = new object();
        private Stream stream;
        private bool open;

        public WebSocketConnection(TcpClient client)
        {
            this.client = client;
            OnOpen = () => { };
            OnClose = () => { };
            OnMessage = message => { };
            OnBinary = message => { };
        }

        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnMessage { get; set; }
        public Action<byte[]> OnBinary { get; set; }

        public void Run(X509Certificate2 certificate)
        {
            try
            {
                // Every connection is wrapped in TLS here, whatever the location's scheme; Fleck
                // uses TLS only for a wss location.
                var ssl = new SslStream(client.GetStream());
                ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                stream = ssl;
                Handshake();
                open = true;
                OnOpen();
                var message = new MemoryStream();
                int messageOpcode = 0;
                while (true)
                {
                    var head = ReadExactly(2);
                    bool fin = (head[0] & 0x80) != 0;
                    int opcode = head[0] & 0x0F;
                    long length = head[1] & 0x7F;
                    if (length >= 126)
                        length = ReadExactly(length == 126 ? 2 : 8).Aggregate(0L, (total, b) => (total << 8) | b);
                    var mask = (head[1] & 0x80) != 0 ? ReadExactly(4) : null;
                    var payload = ReadExactly((int)length);
                    for (int i = 0; mask != null && i < payload.Length; i++)
                        payload[i] ^= mask[i % 4];

                    if (opcode == 8)
                    {
                        SendFrame(8, payload);
                        return;
                    }
                    if (opcode == 9)
                        SendFrame(10, payload);
                    if (opcode > 2)
                        continue;
                    if (opcode != 0)
                        messageOpcode = opcode;
                    message.Write(payload, 0, payload.Length);
                    if (!fin)
                        continue;
                    if (messageOpcode == 1)
                        OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                    else
                        OnBinary(message.ToArray());
                    message.SetLength(0);
                }
            }
            catch (Exception e)
            {
                FleckLog.Debug("Connection ended: " + e.Message);
            }
            finally
            {
                client.Close();
                if (open)
                {
                    open = false;
                    OnClose();
                }
            }
        }

        public void Send(string message)
        {
            SendFrame(1, Encoding.UTF8.GetBytes(message));
        }

        public void Send(byte[] message)
        {
            SendFrame(2, message);
        }

        private void Handshake()
        {
            var request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
                request.Append((char)ReadExactly(1)[0]);
            var key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptGuid)));
            var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0, got; read < count; read += got)
                if ((got = stream.Read(buffer, read, count - read)) == 0)
                    throw new EndOfStreamException("the client closed the connection");
            return buffer;
        }

        // Sends one whole frame; a connection that can't take it is closed, as the sender is not told.
        private void SendFrame(int opcode, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126)
                frame.WriteByte((byte)payload.Length);
            else
            {
                int size = payload.Length < 65536 ? 2 : 8;
                frame.WriteByte((byte)(size == 2 ? 126 : 127));
                for (int shift = (size - 1) * 8; shift >= 0; shift -= 8)
                    frame.WriteByte((byte)((long)payload.Length >> shift));
            }
            frame.Write(payload, 0, payload.Length);
            try
            {
                lock (sendLock)
                    stream.Write(frame.ToArray(), 0, (int)frame.Length);
            }
            catch (Exception e)
            {
                FleckLog.Debug("Send failed: " + e.Message);
                client.Close();
            }
        }
    }
}
