/*
 * Declares the service contract that the host opens on its unsecured NetTcp endpoint;
 * RavKavService implements it alongside IRavKavServiceRest, and the tests reach it through a
 * ChannelFactory and get the same answers as the REST routes, such as the same dump from
 * SmartCardGetDump as from SmartCardGetDumpRest.
 */
using System;
using System.ServiceModel;

namespace RavKavLib
{
    /// <summary>
    /// The internal WCF contract: the operations of IRavKavServiceRest, without Rest and with
    /// typed parameters.
    /// </summary>
    [ServiceContract]
    public interface IRavKavService
    {
        /// <summary>
        /// Called with "1", the version answer ends in ServiceRunMode=Production; the REST route
        /// given the development key reports Development instead.
        /// </summary>
        [OperationContract]
        string VersionDetailsGet(string easterEgg);

        [OperationContract]
        string SmartCardReadersGetAll();

        /// <summary>
        /// Counts from 0 into the name-ordered reader list that SmartCardReadersGetAll reports; the
        /// tests select 0 when there is one reader.
        /// </summary>
        [OperationContract]
        void SmartCardReaderSelect(Int16 i);

        [OperationContract]
        string SmartCardReaderGetSerialNumber();

        [OperationContract]
        Int64 SmartCardNumberGet();

        [OperationContract]
        string ServiceStateGet();

        [OperationContract]
        void SmartCardOpenSelected();

        [OperationContract]
        void SmartCardOpen(Int16 i);

        [OperationContract]
        bool SmartCardIsPresent();

        [OperationContract]
        string SmartCardAndHolderDetailsGet();

        [OperationContract]
        string SmartCardConractsGetAll();

        [OperationContract]
        string SmartCardTransactionsGetAll();

        [OperationContract]
        string SmartCardCountersGetAll();

        [OperationContract]
        string SmartCardGetDump();

        [OperationContract]
        string SmartCardWriteData(Int32 CardDataLength, string CardData);

        [OperationContract]
        string SmartCardWriteContract(string token, string serverUrl);

        [OperationContract]
        string SmartCardDeleteContract(string token, string serverUrl);

        [OperationContract]
        string SmartCardWriteContractAndProfile(string token, string serverUrl);

        [OperationContract]
        string GetLastSCEngineState();

        [OperationContract]
        void SetDebugMode(Byte mode);

        [OperationContract]
        void SmartCardClose();

        [OperationContract]
        void DisconnectFromCardReader();

        [OperationContract]
        void RestartService();
    }
}
