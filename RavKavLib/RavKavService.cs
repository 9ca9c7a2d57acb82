/*
 * Exposes smart card reader operations through a WCF service that serves both a SOAP contract and
 * a REST contract. It wraps a COM reader object, a remote SAM SOAP client and a secure WebSocket
 * server that pushes status changes to its clients. All of the state lives in static fields: the
 * selected reader index, the last reader list, the service status and the event log. Every *Rest
 * method except SetDebugModeRest and RestartServiceRest takes csLock and then calls its plain
 * counterpart, and the WMI and card-event handlers take the same lock. To write a contract, the
 * card number and a dump of the card are sent to the remote server, and the command rows it
 * returns are written to the card one round at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Media;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Xml;
using System.Threading;
using System.Web.Hosting;
using MireVel;
using Fleck;
using System.Management;
using GemCard;
using Newtonsoft.Json.Linq;
using RavKavLib.RemoteSamWsRef;

namespace RavKavLib
{
    /// <summary>
    /// ConcurrencyMode.Single lets only one call at a time into a given service instance. The
    /// fields below are static and are also touched by WMI and card-event threads, so csLock is
    /// what actually serializes hardware access across instances and threads.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single, AddressFilterMode = AddressFilterMode.Any)]
    public class RavKavService : IRavKavService, IRavKavServiceRest
    {
        /// <summary>
        /// This is the COM reader object, assigned only in the static constructor. Nearly every
        /// card operation goes through it, usually after a Thread.Sleep(quantum) pause.
        /// </summary>
        private static readonly AlsavikSmartCardReaderCom _alsavikSmartCardReaderObj;
        /// <summary>
        /// This proxy is shared by all calls and is rebuilt each time VersionDetailsGet runs.
        /// SendToSmartCard uses whichever proxy was built last, so the most recent
        /// VersionDetailsGet argument decides which endpoint a contract write goes to.
        /// </summary>
        private static RemoteSamSoapClient remoteSamSoapClient = null;
        private static EventLog eventLog;
        private static string logName;
        private static string logSource;
        /// <summary>
        /// Pause in milliseconds, set to 25 by the static constructor and slept before most COM
        /// calls.
        /// </summary>
        private static int quantum;
        /// <summary>
        /// A value of -1 means no reader has been chosen yet, and HardwareCheckerThreadFunc skips
        /// polling in that state. Any other value is used as an index into
        /// CardNative.ListReaders().
        /// </summary>
        private static Int16 SelectedReaderNumber = -1;
        private static string ServiceVersion;
        /// <summary>
        /// These are the WebSocket connections currently open. The list is created in
        /// InitServerSocket and is read by UpdateClients and the socket handlers.
        /// </summary>
        private static List<IWebSocketConnection> allSockets = null;
        /// <summary>
        /// Holds the last reader list returned by the COM object, so SmartCardReadersGetAll sets a
        /// status only when the list actually changes.
        /// </summary>
        private static string AllTheReaders = "";
        /// <summary>
        /// The numeric values match the EventType codes of the WMI Win32_DeviceChangeEvent class
        /// that are used in the WQL queries below.
        /// </summary>
        private enum EventType
        {
            ConfChanged = 1,
            Arrival = 2,
            Removal = 3,
            Docking = 4
        }
        /// <summary>
        /// Prefix for the status pushes sent to socket clients; for example, a status change to
        /// FailedWriting is sent as "NewState::FailedWriting".
        /// </summary>
        const string NewState = "NewState::";
        private static ManagementEventWatcher watcherInsert = null;
        private static ManagementEventWatcher watcherRemove = null;
        /// <summary>
        /// Native card object that raises insert and remove events. RegisterOnCardEvents replaces
        /// it, and ConnectToSelectedReader starts and stops its monitoring.
        /// </summary>
        private static CardNative m_iCard = null;

        /// <summary>
        /// Reported by VersionDetailsGet. GetRemoteSamSoapProxy overwrites it every time it builds
        /// a proxy.
        /// </summary>
        static string ServiceRunMode = RunModes.Development.ToString();
        enum RunModes { Development, Production };
        /// <summary>
        /// 0 silences Dbg; any positive value makes Dbg write to the event log.
        /// </summary>
        private static byte DebugMode = 0;

        /// <summary>
        /// The member names are sent to clients through ToString, both in socket pushes and in
        /// ServiceStateGet, so renaming a member changes the text clients receive.
        /// </summary>
        private enum ServiceStatuses
        {
            Initialized,
            SymcotechComIsNotRegistered,
            ServiceThreadStarted,           
            NoSmartCardReaderIsConnected,
            GarvivanSmartCardReaderIsConnected,
            OtherSmartCardReaderIsConnected,
            NoSmartcardIsInTheReader,
            SmartcardIsInTheReader,
            WritingContractToCard,
            FinishedWriting,
            FailedWriting
        }
        /// <summary>
        /// Starts as ServiceThreadStarted and becomes Initialized once the COM object and the SOAP
        /// proxy have been created in the static constructor.
        /// </summary>
        private static ServiceStatuses ServiceStatus = ServiceStatuses.ServiceThreadStarted;

        /// <summary>
        /// Builds a SOAP proxy. The argument only chooses between two binding and endpoint pairs,
        /// and it also sets ServiceRunMode to match.
        /// </summary>
        private static RemoteSamSoapClient GetRemoteSamSoapProxy(string easterEgg)
        {
            BasicHttpBinding binding = null;
            EndpointAddress address;

            // Only this exact value selects the unsecured binding over plain HTTP and the
            // Development mode. Any other value, including "Init" from the static constructor,
            // selects transport security over HTTPS and the Production mode.
            if (easterEgg == "YOUR_DEV_MODE_KEY")
            {
                binding = new BasicHttpBinding(BasicHttpSecurityMode.None);
                ServiceRunMode = RunModes.Development.ToString();
                address = new EndpointAddress("http://remotesam-dev.example:3321/RemoteSam.asmx");
            }
            else
            {
                binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
                ServiceRunMode = RunModes.Production.ToString();
                address = new EndpointAddress("https://remotesam.example/RemoteSam.asmx");
            }

            RemoteSamSoapClient remoteSamSoapClient = null;
            // A constructor failure is logged here rather than thrown.
            try
            {
                remoteSamSoapClient = new RemoteSamSoapClient(binding, address);
            }
            catch (Exception e)
            {
                LogErr(e.Message);
            }

            // The default network credentials are read while the hosting process identity is
            // impersonated, so the proxy authenticates with that identity's Windows credentials.
            using (System.Web.Hosting.HostingEnvironment.Impersonate())
            {
                remoteSamSoapClient.ClientCredentials.Windows.ClientCredential = CredentialCache.DefaultNetworkCredentials;
            }
            return remoteSamSoapClient;
        }

        /// <summary>
        /// The WMI watchers are static, so only the first instance that finds them null creates
        /// them, and later instances reuse the existing watchers.
        /// </summary>
        public RavKavService()
        {            
            if (watcherInsert == null)
            {
                AddInsetUSBHandler();
            }
            if (watcherRemove == null)
            {
                AddRemoveUSBHandler();
            }            
        }

        /// <summary>
        /// This single monitor guards hardware access. Monitor locks are reentrant, so nested
        /// locking on one thread does not block; for example, ServiceStateGetRest locks and then
        /// HardwareCheckerThreadFunc locks again.
        /// </summary>
        private static object csLock = new object();
        /// <summary>
        /// Runs once per AppDomain before the type is first used. The field initializer for csLock
        /// has already run, and the body assigns it a fresh object again before anything else can
        /// lock it.
        /// </summary>
        static RavKavService()
        {
            DebugMode = 0;
            SelectedReaderNumber = -1;
            csLock = new object();
            quantum = 25;

            Assembly service = Assembly.GetExecutingAssembly();
            // The assembly full name plus its product version; this string is also what
            // SendToSmartCard forwards to the remote server as serverUrl.
            string version = FileVersionInfo.GetVersionInfo(service.Location).ProductVersion;
            ServiceVersion = service.FullName + " ver: " + version;

            try
            {
                // When the source already exists, entries go to the custom log under that source.
                // Otherwise the source is registered for next time, and this run writes to the
                // Application log under a different source name, so the very first run's entries
                // appear in the Application log.
                if (EventLog.SourceExists("RavKavService"))
                {
                    logName = "RavKavServiceLog";
                    logSource = "RavKavService";
                    eventLog = new EventLog(logName);
                    eventLog.Source = logSource;
                }
                else
                {
                    EventLog.CreateEventSource("RavKavService", "RavKavServiceLog");
                    logSource = "RavKavWinSvcHost";
                    logName = "Application";
                    eventLog = new EventLog(logName);
                    eventLog.Source = logSource;
                }

                LogInfo("In First RavKavService");

                // CORS headers are added only when the current call came over HTTP. An OPTIONS
                // preflight also gets the allowed methods and headers and a max age of 1728000
                // seconds, which is 20 days. Because this is the static constructor, it acts only
                // on the request that triggers type initialization.
                if (OperationContext.Current.IncomingMessageProperties.ContainsKey(System.ServiceModel.Channels.HttpRequestMessageProperty.Name)) // CORS for web pages, not the internal contract
                {
                    LogInfo("Dbg1");
                    WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
                    LogInfo("Dbg2");
                    if (WebOperationContext.Current.IncomingRequest.Method == "OPTIONS")
                    {
                        LogInfo("Dbg22");
                        WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                        WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Accept");
                        WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Max-Age", "1728000");
                    }
                    LogInfo("CORS OK");
                }

                // Failures here are logged and rethrown. The outer catch logs them again and
                // swallows them, so type initialization still completes with whichever fields had
                // been set by then.
                try
                {
                    Dbg("init 1 of 4");
                    _alsavikSmartCardReaderObj = new AlsavikSmartCardReaderComClass();
                    Dbg("init 2 of 4");
                    remoteSamSoapClient = GetRemoteSamSoapProxy("Init");                    
                    Dbg("init 3 of 4");
                    // The status is set directly rather than through SetServiceStatus, so no
                    // client is notified; the socket server does not exist yet at this point.
                    ServiceStatus = ServiceStatuses.Initialized;
                    Dbg("init 4 of 4");

                    InitServerSocket();
                    LogInfo("RavKavService, Initialized");
                    SystemSounds.Beep.Play();
                }
                catch (Exception e)
                {
                    LogErr("Error initializing RavKavService, details: " + e.Message);
                    throw new Exception("Error initializing RavKavService, details: " + e.Message);
                }
            }
            catch (Exception e)
            {
                LogErr("ex: " + e.Message);
            }


        }

        /// <summary>
        /// Unpowers the previous native card object, ignoring every error, including the null
        /// object on the first call. It then creates a new object and attaches the insert and
        /// remove handlers. Monitoring does not begin until ConnectToSelectedReader calls
        /// StartCardEvents.
        /// </summary>
        private void RegisterOnCardEvents()
        {
            LogInfo("RegisterOnCardEvents::In RegisterOnCardEvents");

            try
            {
                try
                {
                    m_iCard.Disconnect(DISCONNECT.Unpower);
                }
                catch (Exception ex) { }

                m_iCard = new CardNative();
                m_iCard.OnCardInserted += new CardInsertedEventHandler(m_iCard_OnCardInserted);
                m_iCard.OnCardRemoved += new CardRemovedEventHandler(m_iCard_OnCardRemoved);

                LogInfo("RegisterOnCardEvents OK");
            }
            catch (Exception e)
            {
                LogErr("RegisterOnCardEvents, ex: " + e.Message);
            }
        }

        /// <summary>
        /// Stops event monitoring and waits one second so the native layer can settle. It then
        /// lists the readers and restarts monitoring on the reader at SelectedReaderNumber.
        /// Example: with two readers, index 1 connects and index 2 returns false. Index -1 passes
        /// the length check, and the indexing throws, which the catch turns into false.
        /// </summary>
        private bool ConnectToSelectedReader()
        {
            LogInfo("In ConnectToSelectedReader:: SelectedReaderNumber: " + SelectedReaderNumber);
            try
            {
                // m_iCard is created only by RegisterOnCardEvents, which VersionDetailsGet calls;
                // before that, this call throws and the method returns false.
                m_iCard.StopCardEvents();
                Thread.Sleep(1000);
                string[] Readers = m_iCard.ListReaders();

                if (Readers.Length > SelectedReaderNumber)
                {
                    Dbg("ConnectToSelectedReader:: Connecting to card on reader: " + Readers[SelectedReaderNumber]);
                    Dbg("Monitoring card Events");
                    m_iCard.StartCardEvents(Readers[SelectedReaderNumber]);
                    
                    LogInfo("ConnectToSelectedReader:: Connected to card on reader: " + Readers[SelectedReaderNumber]);
                    return true;
                }
                else
                {
                    LogInfo("ConnectToSelectedReader: Couldn't select reader number: " + SelectedReaderNumber.ToString());
                    return false;
                }              
            }
            catch (Exception e)
            {
                LogErr("ConnectToSelectedReader, ex: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Both card handlers run HardwareCheckerThreadFunc, which rereads the card number under
        /// csLock and pushes any resulting status change to socket clients.
        /// </summary>
        void m_iCard_OnCardInserted(string reader)
        {
            LogInfo("m_iCard_OnCardInserted::SmartCard was inserted");
            HardwareCheckerThreadFunc();
        }

        void m_iCard_OnCardRemoved(string reader)
        {
            LogInfo("m_iCard_OnCardInserted::SmartCard was removed");
            HardwareCheckerThreadFunc();
        }

        /// <summary>
        /// Starts a WMI watcher for device-arrival events. Its handler runs on a WMI thread, which
        /// is why it goes through the locked HardwareCheckerThreadFunc.
        /// </summary>
        private void AddInsetUSBHandler()
        {
            Dbg("Subscribing on events: AddInsetUSBHandler");
            watcherInsert = new ManagementEventWatcher();
            var query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = " + (int)EventType.Arrival);
            watcherInsert.EventArrived += new EventArrivedEventHandler(USBAdded);
            watcherInsert.Query = query;
            watcherInsert.Start();
        }

        public void AddRemoveUSBHandler()
        {
            Dbg("Subscribing on events: AddInsetUSBHandler");
            // Same setup as the arrival watcher, but it filters on removal events and calls
            // USBRemoved.
            watcherRemove = new ManagementEventWatcher();
            var query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = " + (int)EventType.Removal);
            watcherRemove.EventArrived += new EventArrivedEventHandler(USBRemoved);
            watcherRemove.Query = query;
            watcherRemove.Start();
        }
        // USB device arrived handler
        public void USBAdded(object sender, EventArrivedEventArgs e)
        {            
            // Any device arrival triggers a card recheck, not only smart card readers, because the
            // WQL query filters only on EventType.
            LogInfo("USBAdded::USB Device was Connected");
            HardwareCheckerThreadFunc();
        }

        public void USBRemoved(object sender, EventArrivedEventArgs e)
        {
            LogInfo("USB Device was Disconnected now");
            HardwareCheckerThreadFunc();
        }

        /// <summary>
        /// Starts a secure WebSocket server whose certificate is loaded from a .pfx file in the
        /// application base directory. RestartAfterListenError makes the server restart its
        /// listener after a listen error. Open and close events maintain allSockets, a text message
        /// is echoed reversed to every connection including the sender, and binary data is relayed
        /// unchanged to every connection. Any startup error is logged and swallowed.
        /// </summary>
        private static void InitServerSocket()
        {
            try
            {
                FleckLog.Level = LogLevel.Debug;
                allSockets = new List<IWebSocketConnection>();
                var server = new WebSocketServer("wss://local.example:9393")
                {
                    Certificate = new X509Certificate2(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local.example.pfx")),
                    RestartAfterListenError = true
                };

                server.Start(socket =>
                {                    
                    socket.OnOpen = () =>
                    {
                        LogInfo("Server socket is Open!");
                        allSockets.Add(socket);
                    };
                    socket.OnClose = () =>
                    {
                        LogInfo("Server socket is closed!");
                        allSockets.Remove(socket);
                    };
                    socket.OnMessage = message =>
                    {
                        LogInfo("Server socket Received message: " + message);
                       
                        // Example: the message "abc" makes every connection receive "Server: Echo:
                        // cba".
                        string reversedMessage = new string(message.ToCharArray().Reverse().ToArray());
                        // ToList takes a snapshot, so an OnOpen or OnClose that changes allSockets
                        // from another thread does not break the enumeration.
                        allSockets.ToList().ForEach(s => s.Send("Server: Echo: " + reversedMessage));
                    };
                    socket.OnBinary = message =>
                    {
                        foreach (var s in allSockets.ToList())                        
                            s.Send(message);                            
                    };
                });
            }
            catch (Exception e)
            {
                LogErr("InitServerSocket::Ex: " + e.Message);
            }
        }

        /// <summary>
        /// Sends the text to each open connection. The first exception that escapes ends the loop,
        /// so later connections in the snapshot are skipped; it is logged and the method returns
        /// false.
        /// </summary>
        private static bool UpdateClients(string news)
        {
            try
            {
                allSockets.ToList().ForEach(s => s.Send(news));
                return true;
            }
            catch (Exception e)
            {
                LogErr("UpdateClients::Ex: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Logging swallows every exception, including a null eventLog if the static constructor
        /// failed early, so a logging call never makes its caller fail.
        /// </summary>
        private static void LogInfo(string msg)
        {
            try
            {
                eventLog.WriteEntry(msg, EventLogEntryType.Information);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Writes only while DebugMode is positive, and prefixes the message with "Dbg: ".
        /// </summary>
        private static void Dbg(string msg)
        {
            try
            {
                if (DebugMode > 0)
                    eventLog.WriteEntry("Dbg: " + msg, EventLogEntryType.Information);
            }
            catch (Exception e)
            {
            }
        }
        
       
        /// <summary>
        /// Same pattern as LogInfo, but the entry is written with the Error type.
        /// </summary>
        private static void LogErr(string msg)
        {
            try
            {
                eventLog.WriteEntry(msg, EventLogEntryType.Error);
            }
            catch (Exception e)
            {
            }
        }


        /// <summary>
        /// Rebuilds the shared SOAP proxy from the argument first, so this call also decides the
        /// endpoint and run mode used by later contract writes. It appends the COM version and the
        /// run mode to ServiceVersion. On a COM error, it sets the status and appends the
        /// not-registered text instead. In every case it ends by recreating the native card-event
        /// object.
        /// </summary>
        public string VersionDetailsGet(string easterEgg)
        {
            LogInfo("In RavKavService::VersionDetailsGet");
            remoteSamSoapClient = GetRemoteSamSoapProxy(easterEgg);

            string verStr = ServiceVersion;
            try
            {
                Thread.Sleep(quantum);
                verStr = verStr + ", " + _alsavikSmartCardReaderObj.VersionDetails;
                verStr = verStr + ", ServiceRunMode=" + ServiceRunMode;
                LogInfo("RavKavService::VersionDetails: " + verStr);
            }
            catch (Exception ex)
            {
                SetServiceStatus(ServiceStatuses.SymcotechComIsNotRegistered);

                verStr += "SymcotechCom is not registered";                
                LogErr(verStr + " or err: " + ex.Message);
                LogErr("More Details: " + GetLastSCEngineState());
            }

            Dbg("VersionDetailsGet, verStr: " + verStr);
            RegisterOnCardEvents();            
            return verStr;
        }

        /// <summary>
        /// Reads the comma-free reader list string from the COM object and sets a status only when
        /// the list differs from the previous call. An empty list maps to no reader, a list
        /// containing one specific reader model name maps to GarvivanSmartCardReaderIsConnected,
        /// and anything else maps to OtherSmartCardReaderIsConnected. A COM exception maps to
        /// NoSmartcardIsInTheReader. The list is returned as read, or as an empty string after an
        /// error.
        /// </summary>
        public string SmartCardReadersGetAll()
        {
            string allReaders = "";

            Thread.Sleep(quantum);
            try
            {
                allReaders = _alsavikSmartCardReaderObj.AllReaders;
                if (AllTheReaders != allReaders)
                {
                    if (string.IsNullOrEmpty(allReaders))                   
                        SetServiceStatus(ServiceStatuses.NoSmartCardReaderIsConnected);
                    else if (allReaders.Contains("SCM Microsystems Inc. SCR35xx USB Smart Card Reader"))                                        
                        SetServiceStatus(ServiceStatuses.GarvivanSmartCardReaderIsConnected);
                    else                    
                        SetServiceStatus(ServiceStatuses.OtherSmartCardReaderIsConnected);                    
                }
                // The last list is stored even when it is unchanged, so the next call compares
                // against the newest reading.
                AllTheReaders = allReaders;
            }
            catch (Exception ex)
            {
                SetServiceStatus(ServiceStatuses.NoSmartcardIsInTheReader);
                LogErr("Error occured at SmartCardReadersGetAll, Details: " + ex.Message);
                LogErr("More Details: " + GetLastSCEngineState());
            }

            Dbg("SmartCardReadersGetAll, readers: " + allReaders);
            return allReaders;
        }

        /// <summary>
        /// The full reset runs only when the index changes: disconnect, select, activate and a
        /// presence probe. Whether or not it changed, the card is reactivated and native event
        /// monitoring is moved to that reader. SelectedReaderNumber is updated before the COM
        /// calls, so it keeps the new value even if one of them throws.
        /// </summary>
        public void SmartCardReaderSelect(Int16 i)
        {
            try
            {
                if (SelectedReaderNumber != i)
                {
                    SelectedReaderNumber = i;
                    Thread.Sleep(quantum);
                    _alsavikSmartCardReaderObj.DisconnectFromCard();
                    Thread.Sleep(quantum);
                    _alsavikSmartCardReaderObj.SelectReader = i;
                    Thread.Sleep(quantum);
                    _alsavikSmartCardReaderObj.CardActivate();
                    Thread.Sleep(quantum);
                    SmartCardIsPresent();
                }

                Thread.Sleep(quantum);
                _alsavikSmartCardReaderObj.CardActivate();


                ConnectToSelectedReader();

                Dbg("SmartCardReaderSelect OK, i: " + i.ToString());

            }
            catch (Exception e)
            {
                LogErr("Error ocurred at SmartCardReaderSelect, details: " + e.Message);
                LogErr("More Details: " + GetLastSCEngineState());
            }
        }


        /// <summary>
        /// The first property read is overwritten by get_ReadSerialNumberNew, whose status code and
        /// text are only logged. The result is an empty string after an exception.
        /// </summary>
        public string SmartCardReaderGetSerialNumber()
        {
            string readerSerialNumber = "";
            Thread.Sleep(quantum);
            try
            {
                readerSerialNumber = _alsavikSmartCardReaderObj.ReaderSerialNumber;

                int statusCode;
                string statusDesc;
                readerSerialNumber = _alsavikSmartCardReaderObj.get_ReadSerialNumberNew(out statusCode, out statusDesc);
                Dbg("readerSerialNumber: [" + readerSerialNumber + "], statusCode: [" + statusCode.ToString() + "], statusDesc: [" + statusDesc + "]");
            }
            catch (Exception e)
            {
                LogErr("Error ocurred at SmartCardReaderGetSerialNumber, detials: " + e.Message);
                LogErr("More Details: " + GetLastSCEngineState());
            }

            Dbg("SmartCardReaderGetSerialNumber OK, serialNumbber: " + readerSerialNumber);
            return readerSerialNumber;
        }

        /// <summary>
        /// Repeated statuses are deduplicated. For example, two SmartcardIsInTheReader results in a
        /// row send one socket message, and a change to NoSmartcardIsInTheReader sends
        /// "NewState::NoSmartcardIsInTheReader".
        /// </summary>
        private void SetServiceStatus(ServiceStatuses newState)
        {
            if (ServiceStatus != newState)
            {
                ServiceStatus = newState;
                UpdateClients(NewState + newState.ToString());
            }
        }

        /// <summary>
        /// Reads the card number from the COM object and maps its status code to a service status:
        /// -1 means no reader, -2 or -3 means no card, and 0 or above means a card is present.
        /// Codes below -3 leave the status unchanged. An exception yields -1, and a result of 0
        /// also refreshes the reader list. Callers treat any value above 0 as a present card.
        /// </summary>
        public Int64 SmartCardNumberGet()
        {
            Int64 smartCardNum = 0;
            try
            {
                Thread.Sleep(quantum);
                // Overwritten two lines later by get_ReadSmartCardNumberNew.
                smartCardNum = _alsavikSmartCardReaderObj.ReadSmartCardNumber;

                short statusCode;
                string statusDesc;
                smartCardNum = _alsavikSmartCardReaderObj.get_ReadSmartCardNumberNew(out statusCode, out statusDesc);
                Dbg("SmartCardNumberGet: SmartCardNumber: [" + smartCardNum + "], statusCode: [" + statusCode.ToString() + "], statusDesc: [" + statusDesc + "]");

                if (statusCode == -1)
                {
                    SetServiceStatus(ServiceStatuses.NoSmartCardReaderIsConnected);
                }
                else if (statusCode == -2)
                {
                    SetServiceStatus(ServiceStatuses.NoSmartcardIsInTheReader);
                }
                else if (statusCode == -3)
                {
                    SetServiceStatus(ServiceStatuses.NoSmartcardIsInTheReader);
                }
                else if (statusCode >= 0)
                {
                    SetServiceStatus(ServiceStatuses.SmartcardIsInTheReader);
                }

                Thread.Sleep(quantum);
                // The card is reactivated after every successful read, so later reads from other
                // methods find it powered.
                _alsavikSmartCardReaderObj.CardActivate();
            }
            catch (Exception e)
            {
                LogErr("Error ocurred at SmartCardReaderGetSerialNumber, detials: " + e.Message);
                LogErr("More Details: " + GetLastSCEngineState());
                smartCardNum = -1;
            }

            // Only a genuine 0 triggers the refresh; the -1 set in the catch does not.
            if (smartCardNum == 0)
                SmartCardReadersGetAll();

            Dbg("Done SmartCardNumberGet, smartCardNum: " + smartCardNum);
            return smartCardNum;
        }

        /// <summary>
        /// Opening a card is the same as selecting its reader index.
        /// </summary>
        public void SmartCardOpen(Int16 i)
        {
            SmartCardReaderSelect(i);
        }

        /// <summary>
        /// Because the index equals the current one, SmartCardReaderSelect skips the reset and only
        /// reactivates the card and reconnects the events. With the index still -1, the reconnect
        /// returns false.
        /// </summary>
        public void SmartCardOpenSelected()
        {
            SmartCardOpen(SelectedReaderNumber);
        }

        /// <summary>
        /// Presence means a positive card number. Each call also refreshes ServiceStatus and
        /// reactivates the card as side effects of SmartCardNumberGet.
        /// </summary>
        public bool SmartCardIsPresent()
        {
            if (SmartCardNumberGet() > 0)
            {                
                return true;
            }

            return false;

        }

        /// <summary>
        /// Makes at most two presence probes, with a reselect of the current reader between them.
        /// The reselect only reactivates the card, because the index has not changed.
        /// </summary>
        private bool AssureCardIsPresent()
        {
            if (!SmartCardIsPresent())
            {                
                SmartCardOpen(SelectedReaderNumber);
            }

            return SmartCardIsPresent();
        }

        /// <summary>
        /// Reads the card-and-holder JSON only when a card is present, and returns an empty string
        /// otherwise. stepNo shows how far the method got: 0 means the COM read failed, 1 means
        /// parsing failed, and 2 means the JSON lacked the expected CardEnvironment array. On
        /// failure, the returned text starts with "Error:" and is not JSON, so SmartCardGetDump
        /// fails to parse it.
        /// </summary>
        public string SmartCardAndHolderDetailsGet()
        {
            int stepNo = 0;
            var environmentJsonStr = "";
            try
            {
                if (AssureCardIsPresent())
                {
                    Thread.Sleep(quantum);
                    _alsavikSmartCardReaderObj.CardActivate();
                    Thread.Sleep(quantum);
                    environmentJsonStr = _alsavikSmartCardReaderObj.CardAndHolderData;
                    
                    stepNo++;
                    JObject Env = JObject.Parse(environmentJsonStr);

                    stepNo++;
                    // This lookup only checks the JSON shape. A missing CardEnvironment array
                    // throws here, while a missing IsEmpty key just yields null.
                    var environmentIsEmpty = (string)Env["CardEnvironment"][0]["IsEmpty"];

                    stepNo++;
                    Dbg("SmartCardAndHolderDetailsGet OK, environmentJsonStr: " + environmentJsonStr);
                    Thread.Sleep(quantum);
                }                
            }
            catch (Exception e)
            {
                environmentJsonStr = "Error: " + e.Message + ", stepNo: " + stepNo + "environmentJsonStr: " + environmentJsonStr;
                LogErr("Error ocurred at SmartCardAndHolderDetailsGet, detials: " + e.Message);
                LogErr("More Details: " + GetLastSCEngineState());
            }

            return environmentJsonStr;
        }


        /// <summary>
        /// Returns the contracts JSON from the COM object, or an empty string if no card is present
        /// or the read fails; the error is only logged.
        /// </summary>
        public string SmartCardConractsGetAll()
        {
            Dbg("In SmartCardConractsGetAll");
            var contractsJsonStr = "";
            if (AssureCardIsPresent())
            {
                try
                {
                    Thread.Sleep(quantum);
                    contractsJsonStr = _alsavikSmartCardReaderObj.CardContractsData;
                }
                catch (Exception e)
                {
                    LogErr("Error reading CardContractsData: " + e.Message);
                    LogErr("More Details: " + GetLastSCEngineState());
                }

            }
            else
            {
                Dbg("SmartCardConractsGetAll, SmartCard is not present");
            }

            Dbg("SmartCardConractsGetAll OK, contractsJsonStr: " + contractsJsonStr);
            return contractsJsonStr;
        }

        /// <summary>
        /// Same pattern as the contracts read, except that the presence check also sits inside the
        /// try, so an error there is logged instead of propagating.
        /// </summary>
        public string SmartCardTransactionsGetAll()
        {
            var transactionsStr = "";
            try
            {
                if (AssureCardIsPresent())
                {
                    _alsavikSmartCardReaderObj.CardActivate();
                    Thread.Sleep(quantum);
                    transactionsStr = _alsavikSmartCardReaderObj.CardTransactions;
                }

                Dbg("SmartCardTransactionsGetAll OK, transactionsStr: " + transactionsStr);
            }
            catch (Exception e)
            {
                LogErr("Error reading CardContractsData: " + e.Message);
                LogErr("More Details: " + GetLastSCEngineState());
            }
            return transactionsStr;
        }

        /// <summary>
        /// Returns the counters JSON, or an empty string when the card is absent or the read fails.
        /// </summary>
        public string SmartCardCountersGetAll()
        {
            var countersStr = "";
            if (AssureCardIsPresent())
            {
                Thread.Sleep(quantum);
                try
                {                    
                    _alsavikSmartCardReaderObj.CardActivate();
                    Thread.Sleep(quantum);
                    countersStr = _alsavikSmartCardReaderObj.SmartCardCountersValues;
                }
                catch (Exception e)
                {
                    LogErr("Error reading CardContractsData: " + e.Message);
                    LogErr("More Details: " + GetLastSCEngineState());
                }
            }

            Dbg("SmartCardCountersGetAll OK, countersStr: " + countersStr);
            return countersStr;
        }

        /// <summary>
        /// Builds one string by concatenating the RecBytes values in a fixed order: the
        /// environment, every contract, every transaction, every special event, and finally the
        /// counters. Each getter it calls runs its own presence check. All five JSON documents are
        /// parsed before anything is appended, so a failed read, such as an empty string from a
        /// getter, makes the method return an empty string.
        /// </summary>
        public string SmartCardGetDump()
        {
            LogInfo("In RavKavService::SmartCardGetDumpRest");
            StringBuilder smartcardDumpStr = new StringBuilder();

            if (AssureCardIsPresent())
            {
                try
                {
                    JObject Env = JObject.Parse(SmartCardAndHolderDetailsGet());
                    JObject Contracts = JObject.Parse(SmartCardConractsGetAll());
                    JObject Transactions = JObject.Parse(SmartCardTransactionsGetAll());
                    Thread.Sleep(quantum);
                    _alsavikSmartCardReaderObj.CardActivate();
                    Thread.Sleep(quantum);
                    JObject SpecialEvents = JObject.Parse(_alsavikSmartCardReaderObj.CardSpecialTransactions);
                    JObject Counters = JObject.Parse(SmartCardCountersGetAll());

                    Dbg("SmartCardGetDump::step 1");

                    string environmentDump = (string)Env["CardEnvironment"][0]["RecBytes"];
                    // These LINQ queries are deferred, so each one is evaluated twice: once by
                    // Count() for the log and again by the loops below.
                    var contractsDump = from element in Contracts["CardContractsData"] select (string)element["RecBytes"];
                    Dbg("SmartCardGetDump::Contracts count: " + contractsDump.Count());
                    var transactionsDump = from element in Transactions["CardTransactionsData"] select (string)element["RecBytes"];
                    Dbg("SmartCardGetDump::Events count: " + transactionsDump.Count());
                    var specialEventsDump = from element in SpecialEvents["CardSpecialTransactionsData"] select (string)element["RecBytes"];
                    Dbg("SmartCardGetDump::SpecialEvents count: " + specialEventsDump.Count());
                    // Unlike the other sources, the counters JSON carries RecBytes at its top
                    // level rather than in an array.
                    var countersDump = (string)Counters["RecBytes"];

                    Dbg("SmartCardGetDump::step 1 of 2, done");

                    smartcardDumpStr.Append(environmentDump);
                    foreach (var trDump in contractsDump)
                    {
                        smartcardDumpStr.Append(trDump);
                    }
                    foreach (var trDump in transactionsDump)
                    {
                        smartcardDumpStr.Append(trDump);
                    }
                    foreach (var trDump in specialEventsDump)
                    {
                        smartcardDumpStr.Append(trDump);
                    }
                    smartcardDumpStr.Append(countersDump);
                    Dbg("SmartCardGetDump::step 3 of 3, done");

                    Dbg("SmartCardGetDump OK, smartcardDumpStr: " + smartcardDumpStr);
                }
                catch (Exception e)
                {
                    LogErr("Error ocurred at SmartCardGetDump, details: " + e.Message);
                    LogErr("More Details: " + GetLastSCEngineState());
                }
            }
            return smartcardDumpStr.ToString();
        }

        /// <summary>
        /// Reactivates the card and passes the command text and its length to the COM write. The
        /// result is the COM JSON on success, which SendToSmartCard reads for WriteStatus,
        /// OutDataSize and OutData. On an exception, the result is the bare exception message,
        /// which is not JSON.
        /// </summary>
        public string SmartCardWriteData(Int32 CardDataLength, string CardData)
        {
            string writeRes = "";
            
            Dbg("In SmartCardWriteData::Before WriteData with, CardDataLength: " + CardDataLength + ", CardData: " + CardData);
            try
            {                
                Thread.Sleep(quantum);
                _alsavikSmartCardReaderObj.CardActivate();
                Thread.Sleep(quantum);
                
                writeRes = _alsavikSmartCardReaderObj.WriteData((uint)CardDataLength, CardData);
                
                Dbg("SmartCardWriteData::result: " + writeRes);                
            }
            catch (Exception e)
            {
                writeRes = e.Message;
                LogErr("SmartCardWriteData::result: " + writeRes);
                LogErr("More Details: " + GetLastSCEngineState());
            }

            return writeRes;
        }

        /// <summary>
        /// The three contract operations differ only in the operation code passed to
        /// SendToSmartCard. Each one forwards ServiceVersion to SendToSmartCard as its serverUrl
        /// argument.
        /// </summary>
        public string SmartCardWriteContract(string token, string serverUrl)
        {
            var res = SendToSmartCard(token, ServiceVersion, 5);
            LogInfo("SmartCardWriteContract res: " + res);
            return res;
        }

        public string SmartCardDeleteContract(string token, string serverUrl)
        {
            var res = SendToSmartCard(token, ServiceVersion, 9);
            LogInfo("SmartCardDeleteContract res: " + res);
            return res;
        }

        /// <summary>
        /// Code 13 is the only code that SendToSmartCard treats specially when it builds a
        /// successful StatusDesc.
        /// </summary>
        public string SmartCardWriteContractAndProfile(string token, string serverUrl)
        {
            var res = SendToSmartCard(token, ServiceVersion, 13);
            LogInfo("SmartCardWriteContractAndProfile res: " + res);

            return res;
        }

        /// <summary>
        /// Every exit of SendToSmartCard returns this JSON object of eight string fields, with
        /// empty strings for the stages it never reached.
        /// </summary>
        private string getSendToSmartCardResult(string status, string statusDesc, string openTrStatus, string openTrStatusDesc, string writeStatus, string writeStatusDesc, string runStatus, string runStatusDesc)
        {
            JObject result = new JObject();

            result.Add("Status", status);
            result.Add("StatusDesc", statusDesc);
            result.Add("OpenTrStatus", openTrStatus);
            result.Add("OpenTrStatusDesc", openTrStatusDesc);
            result.Add("WriteStatus", writeStatus);
            result.Add("WriteStatusDesc", writeStatusDesc);
            result.Add("RunStatus", runStatus);
            result.Add("RunStatusDesc", runStatusDesc);

            return result.ToString();
        }
        
        /// <summary>
        /// Performs a remote card transaction. It reads the card number and a full dump, and opens
        /// a transaction on the SOAP server, which returns XML ROW elements carrying commands. In
        /// each round it writes every command to the card and sends the card's last reply back
        /// through RunTransactionWww, whose XML supplies the next commands. The rounds stop when
        /// the first returned row has ChannelID "-1". Success requires inApduPtr "9000" at that
        /// point.
        /// </summary>
        private string SendToSmartCard(string token, string serverUrl, Int32 operationCode)
        {
            string openTrStatus = "";
            string openTrStatusDesc = "";
            string writeStatus = "";
            string writeStatusDesc = "";
            string runStatus = "";
            string runStatusDesc = "";
            int stepNumber;
            string fdate;
            long smartCardNumber;
            try
            {
                // The status change is pushed to socket clients before any card or server call is
                // made.
                SetServiceStatus(ServiceStatuses.WritingContractToCard);
              
                Dbg("In SendToSmartCard::SmartCardWriteContract, serverUrl: " + serverUrl);

                smartCardNumber = SmartCardNumberGet();
                string cardDump = SmartCardGetDump();

                LogInfo("SendToSmartCard::using smartCardNumber: " + smartCardNumber);


                stepNumber = 0;
                var res = "";
                var resStr = "In SendToSmartCard::SmartCardWriteContract, token: " + token + ", serverUrl: " + serverUrl + ", smartCardNumber: " + smartCardNumber;
                // A zero number means no card was read, and -1 means the read threw, so no
                // transaction is opened for either value.
                if (smartCardNumber == 0 || smartCardNumber == -1)
                {
                    var errStr = "SendToSmartCard: failing operation, will not write to invalid SmartCardNumber";
                    LogErr(errStr);
                    SetServiceStatus(ServiceStatuses.FailedWriting);
                    resStr += "Fail, " + errStr;
                    return getSendToSmartCardResult("Fail", errStr, "", "", "", "", "", "");
                }

                var openRes = "";
                try
                {
                    // stepNumber is pre-incremented, so the open call sends 1 and each later run
                    // call sends the next value: 2, 3, and so on.
                    Dbg("SendToSmartCard::Will SmartCardWriteContract::OpenTransactionGarvivanWWW, stepNumber: " + ++stepNumber);
                    var urlUsedForOpenTr = remoteSamSoapClient.Endpoint.Address.ToString();
                    LogInfo("RAVKAV URL ----- " + urlUsedForOpenTr);
                    openRes = remoteSamSoapClient.OpenTransactionGarvivanWWW(
                        stepNumber,
                        operationCode,
                        token,
                        31,
                        smartCardNumber,
                        cardDump,
                        serverUrl
                        );
                    LogInfo("SendToSmartCard::OpenTransactionGarvivanWWW, smartCardNumber: " + smartCardNumber + ", openRes: " + openRes);
                    resStr += ", openRes: " + openRes;

                }
                catch (Exception e)
                {
                    var err = "Error: SendToSmartCard::OpenTransactionGarvivanWWW, " + e.Message;
                    openTrStatusDesc = err;
                    LogErr(err);
                    LogErr("More Details: " + GetLastSCEngineState());
                    SetServiceStatus(ServiceStatuses.FailedWriting);
                    resStr += "Fail, " + err;
                    return getSendToSmartCardResult("Fail", err, openTrStatus, openTrStatusDesc, "", "", "", "");
                }

                // The open response is XML whose ROW elements carry the ChannelID, inApduLength,
                // inApduPtr and FDate attributes. Only the first row is read here. A missing row
                // or attribute throws and ends up in the outer catch.
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(openRes);
                XmlNodeList srvEvents = xmlDoc.GetElementsByTagName("ROW");
                var channelId = srvEvents[0].Attributes["ChannelID"].Value;
                var channelIdOrig = channelId;
                int InApduLength = 0;
                // If TryParse fails, InApduLength becomes 0.
                Int32.TryParse(srvEvents[0].Attributes["inApduLength"].Value, out InApduLength);
                var inApduPtr = srvEvents[0].Attributes["inApduPtr"].Value;
                fdate = srvEvents[0].Attributes["FDate"].Value;
                Dbg("SendToSmartCard::channelId: " + channelId);                
                
                openTrStatus = channelId;
                // On a refused open, inApduPtr carries the server's text and is reported as
                // OpenTrStatus, and the loop below never runs.
                if (channelId == "-1")
                {
                    resStr = "Failed to Openen Transaction: " + inApduPtr;
                    openTrStatus = inApduPtr;
                }
                else
                {
                    resStr = "Opened Transaction Successfuly";
                }

                openTrStatusDesc = openRes;

                // Each pass writes the commands from the current rows and then runs one server
                // round with the card's output. It reloads srvEvents from the reply, and the first
                // reply row's ChannelID decides whether another pass follows.
                while (channelId != "-1")
                {                    
                    LogInfo("In Loop SendToSmartCard, Got: " + srvEvents.Count + ", row(s) to write to the SmartCard");
                    var dataSizeJson = "";
                    int dataSize = 0;
                    string runRes = "";
                    string OutData = "";
                    // Rows whose ChannelID is "-1" are skipped. Any write status other than "0"
                    // ends the whole operation at once with Fail and the FailedWriting status.
                    foreach (XmlNode node in srvEvents)
                    {
                        channelId = node.Attributes["ChannelID"].Value;
                        Int32.TryParse(node.Attributes["inApduLength"].Value, out InApduLength);
                        inApduPtr = node.Attributes["inApduPtr"].Value;
                        fdate = node.Attributes["FDate"].Value;

                        if (channelId != "-1") // only if no error at open transaction - log error if was, else, write to the card
                        {
                            var writeRes = SmartCardWriteData(InApduLength, inApduPtr);
                            LogInfo("Loop SendToSmartCard::SmartCardWriteData, writeRes (Json): " + writeRes);

                            // A failed write returns a bare error message instead of JSON, so this
                            // parse throws and the outer catch handles it.
                            JObject writeResJson = JObject.Parse(writeRes);

                            writeStatus = (string)writeResJson["WriteStatus"];
                            if (writeStatus != "0")
                            {
                                resStr += ", Failed to write to card";
                                writeStatusDesc = resStr;
                                LogErr("Loop Error occured while writing to SmartCard, will terminate now");
                                SetServiceStatus(ServiceStatuses.FailedWriting);
                                return getSendToSmartCardResult("Fail", "Fail", openTrStatus, openTrStatusDesc, writeStatus, writeStatusDesc, runStatus, runStatusDesc);
                            }
                            else
                            {
                                resStr += ", Successfuly wrote to card";
                                writeStatusDesc = resStr;
                                // These values are overwritten for each row, so only the last
                                // successfully written row's output goes to the server. For
                                // example, with three rows, only the third card reply is sent.
                                dataSizeJson = (string)writeResJson["OutDataSize"];                                
                                OutData = (string)writeResJson["OutData"];
                                Dbg("Loop WriteStatus: " + writeStatus + ", OutDataSize: " + dataSizeJson + ", OutData: " + OutData);
                            }
                        }
                    }

                    try
                    {
                        Int32.TryParse(dataSizeJson, out dataSize);
                        Dbg("Will SendToSmartCard::RunTransactionWww, stepNumber: " + ++stepNumber + ", dataSize: " + dataSize + ", OutData: " + OutData);

                        // When the last command equals this literal and the card reply ends in
                        // "9000", channelId and inApduPtr are set so the success check after the
                        // loop passes. The server is still told through RunTransactionWww, but its
                        // reply is not parsed. If the reply does not end in "9000", no run call is
                        // made and runRes stays empty, so the LoadXml below throws and the outer
                        // catch returns Fail.
                        if (inApduPtr == "948e000004")
                        {
                            if (OutData.EndsWith("9000"))
                            {                               
                                channelId = "-1";
                                inApduPtr = "9000";
                                runRes = remoteSamSoapClient.RunTransactionWww(stepNumber, dataSize, OutData, fdate, smartCardNumber);
                                break;
                            }
                        }
                        else
                        {
                            runRes = remoteSamSoapClient.RunTransactionWww(stepNumber, dataSize, OutData, fdate, smartCardNumber);
                        }
                        LogInfo("SendToSmartCard::RunTransactionWww, runRes: " + runRes);
                    }
                    catch (Exception e)
                    {
                        var err = "SendToSmartCard::RunTransactionWww, " + e.Message;                        
                        runStatusDesc = err;
                        LogErr(err);
                        LogErr("More Details: " + GetLastSCEngineState());
                        SetServiceStatus(ServiceStatuses.FailedWriting);
                        return getSendToSmartCardResult("Fail", "Fail", openTrStatus, openTrStatusDesc, writeStatus, writeStatusDesc, runStatus, runStatusDesc);
                    }

                    // The run reply has the same ROW format as the open response, and again only
                    // its first row is read.
                    xmlDoc.LoadXml(runRes);
                    srvEvents = xmlDoc.GetElementsByTagName("ROW");

                    Dbg("SendToSmartCard::channelId: " + channelId);
                    channelId = srvEvents[0].Attributes["ChannelID"].Value;
                    
                    Int32.TryParse(srvEvents[0].Attributes["inApduLength"].Value, out InApduLength);
                    inApduPtr = srvEvents[0].Attributes["inApduPtr"].Value;                    
                    // runStatus keeps the last inApduPtr returned by the server, which is reported
                    // even when the transaction succeeds.
                    runStatus = inApduPtr;
                    fdate = srvEvents[0].Attributes["FDate"].Value;

                    if (channelId == "-1")
                    {
                        resStr += ", Failed to Run Transaction: " + inApduPtr;
                    }
                    else
                    {
                        resStr += ", Run Transaction Successfuly";
                    }

                    runStatusDesc = resStr;
                }

                // ChannelID "-1" together with any inApduPtr other than "9000" counts as a
                // failure, and that inApduPtr becomes the StatusDesc.
                if (channelId == "-1" && inApduPtr == "9000")
                {
                    LogInfo("SendToSmartCard::Writing finished, with Success");
                    SetServiceStatus(ServiceStatuses.FinishedWriting);
                    if (operationCode == 13)
                    {
                        // For code 13, StatusDesc is "900" followed by the ChannelID from the open
                        // response; for example, channel "5" gives "9005".
                        return getSendToSmartCardResult("Success", "900" + channelIdOrig, openTrStatus, openTrStatusDesc, writeStatus, writeStatusDesc, runStatus, runStatusDesc);
                    }
                    else
                    {
                        return getSendToSmartCardResult("Success", "9000", openTrStatus, openTrStatusDesc, writeStatus, writeStatusDesc, runStatus, runStatusDesc);
                    }
                }
                else
                {
                    SetServiceStatus(ServiceStatuses.FailedWriting);
                    LogErr("SendToSmartCard::Writing finished, with Failure: " + inApduPtr);
                    var Result = getSendToSmartCardResult("Fail", inApduPtr, openTrStatus, openTrStatusDesc, writeStatus, writeStatusDesc, runStatus, runStatusDesc);
                    LogErr("SendToSmartCard::Res:" + Result);
                    return Result;
                    
                }
            }
            catch (Exception e)
            {
                // Parsing errors and missing XML attributes end up here. Unlike the other failure
                // exits, this path does not call SetServiceStatus, so the status stays at whatever
                // value it had last.
                LogErr("Error: " + e.Message);
                LogErr("More Details: " + GetLastSCEngineState());

                return getSendToSmartCardResult("Fail", "Fail, with exception: " + e.Message, openTrStatus, openTrStatusDesc, writeStatus, writeStatusDesc, runStatus, runStatusDesc);
            }
        }

        //Common for internal WCF and rest
        public void SetDebugMode(Byte mode)
        {
            // Any nonzero byte turns on Dbg output. This method and its Rest wrapper take no lock.
            DebugMode = mode;
            if (DebugMode > 0)
                LogInfo("Enabling Debug Mode");
            else
                LogInfo("Disab ling Debug Mode");
        }

        /// <summary>
        /// Failures are reported only through Dbg, so they are invisible unless debug mode is on.
        /// </summary>
        public void SmartCardClose()
        {
            try
            {
                Thread.Sleep(quantum);
                _alsavikSmartCardReaderObj.DisconnectFromCard();
                Dbg("SmartCardClose OK");
            }
            catch (Exception ex)
            {
                Dbg("SmartCardClose ex:" + ex);
                Dbg("More Details: " + GetLastSCEngineState());
            }
        }
        /// <summary>
        /// Same pattern as SmartCardClose, but it disconnects from the reader rather than from the
        /// card.
        /// </summary>
        public void DisconnectFromCardReader()
        {
            try
            {
                Thread.Sleep(quantum);
                _alsavikSmartCardReaderObj.DisconnectFromCardReader();
                Dbg("DisconnectFromCardReader OK");
            }
            catch (Exception ex)
            {
                Dbg("DisconnectFromCardReader ex:" + ex);
                Dbg("More Details: " + GetLastSCEngineState());
            }
        }

        /// <summary>
        /// Environment.Exit(1) ends the whole process inside the call, so the caller gets no normal
        /// reply.
        /// </summary>
        public void RestartService()
        {
            LogInfo("RestartService was requested, Failing the service, based on a request from GarviVan Website");
            SystemSounds.Asterisk.Play();
            Environment.Exit(1);
        }

        /// <summary>
        /// Refreshes the status through a presence probe first, then returns the current status
        /// name.
        /// </summary>
        public string ServiceStateGet()
        {
            HardwareCheckerThreadFunc();
            Dbg("ServiceStateGet res:" + ServiceStatus.ToString());
            return ServiceStatus.ToString();
        }
        /// <summary>
        /// Under csLock, once a reader has been selected, this probes the card number, which
        /// updates ServiceStatus and notifies clients. WMI watchers, card events and
        /// ServiceStateGet all call it.
        /// </summary>
        private void HardwareCheckerThreadFunc()
        {
            lock (csLock)
            {
                if (SelectedReaderNumber != -1)
                {
                    SmartCardIsPresent();
                }
            }
        }


        /// <summary>
        /// Returns the COM engine's last status text. If reading it throws, the exception message
        /// is returned in its place, so the error paths that call this method cannot throw a second
        /// time.
        /// </summary>
        public string GetLastSCEngineState()
        {
            string lastStatus = "";
            try
            {
                lastStatus = _alsavikSmartCardReaderObj.LastStatus;
            }
            catch (Exception e)
            {
               lastStatus = "GetLastSCEngineState, ex: " + e.Message;
            }
            Dbg("GetLastSCEngineState: " + lastStatus);
            return lastStatus;
        }

        //Exposed to rest
        public string VersionDetailsGetRest(string easterEgg)
        {
            // The REST wrappers hold csLock around the plain call, so REST requests cannot
            // interleave with each other or with hardware-event rechecks.
            Dbg("In RavKavService::VersionDetailsGetRest");
            string res = "";
            lock (csLock)
            {
                res = VersionDetailsGet(easterEgg);
            }
            return res;
        }


        public string SmartCardReadersGetAllRest()
        {
            Dbg("In RavKavService::SmartCardReadersGetAllRest");
            string res = "";            
            lock (csLock)
            {
                res = SmartCardReadersGetAll();
            }
            return res;
        }

        public void SmartCardReaderSelectRest(string i)
        {
            Dbg("In RavKavService::SmartCardReaderSelectRest, i:" + i);
            Int16 intVal;
            // If TryParse fails, intVal becomes 0; for example, "abc" selects reader 0.
            Int16.TryParse(i, out intVal);
            lock (csLock)
            {
                SmartCardReaderSelect(intVal);
            }
        }

        public string SmartCardReaderGetSerialNumberRest()
        {
            Dbg("In RavKavService::SmartCardReaderGetSerialNumberRest");
            string res = "";
            lock (csLock)
            {
                res = SmartCardReaderGetSerialNumber();
            }
            return res;
        }
        public string SmartCardNumberGetRest()
        {
            Dbg("In RavKavService::SmartCardNumberGetRest");
            Int64 smartCardNum;
            lock (csLock)
            {
                smartCardNum = SmartCardNumberGet();
            }
            // Returned as a decimal string, so an error reads "-1" and no card reads "0".
            return smartCardNum.ToString();
        }

        public void SmartCardOpenSelectedRest()
        {
            lock (csLock)
            {
                SmartCardOpenSelected();
            }
        }
        public void SmartCardOpenRest(string i)
        {
            LogInfo("In RavKavService::SmartCardOpenRest, i:" + i);
            Int16 intVal;
            // Same parsing as SmartCardReaderSelectRest: text that cannot be parsed opens reader
            // 0.
            Int16.TryParse(i, out intVal);
            lock (csLock)
            {
                SmartCardOpen(intVal);
            }
        }


        public bool SmartCardIsPresentRest()
        {
            bool isPresent = false;
            lock (csLock)
            {
                isPresent = SmartCardIsPresent();
            }
            return isPresent;
        }

        public string SmartCardAndHolderDetailsGetRest()
        {
            LogInfo("In RavKavService::SmartCardAndHolderDetailsGetRest");
            string environment = "";
            lock (csLock)
            {
                environment = SmartCardAndHolderDetailsGet();
            }

            return environment;
        }


        public string SmartCardConractsGetAllRest()
        {
            LogInfo("In RavKavService::SmartCardConractsGetAllRest");
            string contracts = "";
            lock (csLock)
            {
                contracts = SmartCardConractsGetAll();
            }

            return contracts;
        }

        public string SmartCardTransactionsGetAllRest()
        {
            LogInfo("In RavKavService::SmartCardTransactionsGetAllRest");
            string transactions = "";
            lock (csLock)
            {
                transactions = SmartCardTransactionsGetAll();
            }

            return transactions;
        }
        public string SmartCardCountersGetAllRest()
        {
            LogInfo("In RavKavService::SmartCardCountersGetAllRest");
            string counters = "";
            lock (csLock)
            {
                counters = SmartCardCountersGetAll();
            }

            return counters;
        }
        public string SmartCardGetDumpRest()
        {
            Dbg("In RavKavService::SmartCardGetDumpRest");
            string contracts = "";
            lock (csLock)
            {
                contracts = SmartCardGetDump();
            }
            return contracts;
        }

        public string SmartCardWriteDataRest(string CardDataLength, string CardData)
        {
            LogInfo("In RavKavService::SmartCardWriteDataRest");
            Int32 dataLength;
            // An unparseable length becomes 0 and is still passed to the COM write.
            Int32.TryParse(CardDataLength, out dataLength);

            string status = "";
            lock (csLock)
            {
                status = SmartCardWriteData(dataLength, CardData);
            }
            return status;
        }

        public string SmartCardWriteContractRest(string token, string serverUrl)
        {
            LogInfo("In RavKavService::SmartCardWriteContractRest");
            string res = "";
            // The lock covers the whole multi-round transaction, so every other REST call and
            // hardware recheck waits until it finishes.
            lock (csLock)
            {
                res = SmartCardWriteContract(token, serverUrl);                
            }
            Dbg("RavKavService::SmartCardWriteContractRest, res: " + res);
            return res;
        }

        public string SmartCardDeleteContractRest(string token, string serverUrl)
        {
            LogInfo("In RavKavService::SmartCardContractDeleteRest");
            string res = "";
            lock (csLock)
            {
                res = SmartCardDeleteContract(token, serverUrl);
            }
            Dbg("RavKavService::SmartCardContractDeleteRest, res: " + res);
            return res;
        }

        public string SmartCardWriteContractAndProfileRest(string token, string serverUrl)
        {
            LogInfo("In RavKavService::SmartCardWriteContractAndProfileRest");
            string res = "";
            lock (csLock)
            {
                res = SmartCardWriteContractAndProfile(token, serverUrl);
            }
            Dbg("RavKavService::SmartCardWriteContractAndProfileRest, res: " + res);
            return res;
        }

        public void SetDebugModeRest(string mode)
        {
            byte debugModeFlag = 0;
            // Input that cannot be parsed as a byte, such as "abc" or "300", becomes 0 and turns
            // debug mode off.
            byte.TryParse(mode, out debugModeFlag);
            SetDebugMode(debugModeFlag);
        }
        public void SmartCardCloseRest()
        {
            Dbg("In RavKavService::SmartCardCloseRest");
            lock (csLock)
            {
                SmartCardClose();
            }
        }

        public void DisconnectFromCardReaderRest()
        {
            LogInfo("In RavKavService::DisconnectFromCardReaderRest");
            lock (csLock)
            {
                DisconnectFromCardReader();
            }
        }
        public void RestartServiceRest()
        {
            LogInfo("In RavKavService::RestartServiceRest");
            // Takes no lock, so the process can exit while another call holds csLock.
            RestartService();
        }

        public string ServiceStateGetRest()
        {
            string res = "";
            // ServiceStateGet takes csLock again inside HardwareCheckerThreadFunc; the lock is
            // reentrant, so this nesting does not block.
            lock (csLock)
            {
                res = ServiceStateGet();
            }
            return res;
        }

        public string GetLastSCEngineStateRest()
        {
            string res = "";
            lock (csLock)
            {
                res = GetLastSCEngineState();
            }
            return res;
        }
    }
}
