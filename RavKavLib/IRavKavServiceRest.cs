using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using RavKavLib.Services;
using Newtonsoft.Json;

namespace RavKavLib
{
    /// <summary>
    /// The explicit Namespace and Name fix the contract identity, so renaming the interface does
    /// not change it for existing endpoints.
    /// </summary>
    [ServiceContract(Namespace = "http://Sellanex.co.il/RavKavService/Rest", Name = "IRavKavServiceRest")]
    public interface IRavKavServiceRest
    {
        /// <summary>
        /// The catch-all {*easterEgg} segment lets any suffix, including further slashes, match
        /// this one operation, so callers can append a random value without getting a 404.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "VersionDetailsGetRest/{*easterEgg}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string VersionDetailsGetRest(string easterEgg); //get info on the current version of the service (NB the parameter is not used, it just prevents browsers caching its output by suffixing the request uri with a random identifier)

        /// <summary>
        /// WebInvoke with Method "GET" behaves like WebGet. Wrapped response style wraps the
        /// returned string in a JSON object keyed by the operation result name.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "SmartCardReadersGetAllRest", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string SmartCardReadersGetAllRest();     //gets a list of all available SmartCard readers

        /// <summary>
        /// UriTemplate path variables bind only to string parameters, so the reader index arrives
        /// as text and must be parsed by the implementation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SmartCardReaderSelectRest/{i}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void SmartCardReaderSelectRest(string i); //selects the i-th of them

        [OperationContract]
        [WebGet(UriTemplate = "SmartCardReaderGetSerialNumberRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string SmartCardReaderGetSerialNumberRest(); //gets the selected READER s/n

        [OperationContract]
        [WebGet(UriTemplate = "SmartCardNumberGetRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string SmartCardNumberGetRest(); //reads the (open) SmartCard s/n

        [OperationContract]
        [WebGet(UriTemplate = "ServiceStateGetRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string ServiceStateGetRest(); //gets the current state of the service

        /// <summary>
        /// This depends on an earlier SmartCardReaderSelectRest call. SmartCardOpenRest takes the
        /// index directly instead.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "SmartCardOpenSelectedRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void SmartCardOpenSelectedRest(); //opens a SmartCard connectnion on the previosuly selected reader

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SmartCardOpenRest/{i}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void SmartCardOpenRest(string i); // establish connection with the i-th reader

        [OperationContract]
        [WebGet(UriTemplate = "SmartCardIsPresentRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool SmartCardIsPresentRest(); //indicates if the selected reader has a card installed (non-blocking)

        [OperationContract]
        [WebGet(UriTemplate = "SmartCardAndHolderDetailsGetRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string SmartCardAndHolderDetailsGetRest();  //gets  smartCard profile and holder details (blocking)

        [OperationContract]
        [WebGet(UriTemplate = "SmartCardConractsGetAllRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string SmartCardConractsGetAllRest(); //gets all of the smartcards contracts

        [OperationContract]
        [WebGet(UriTemplate = "SmartCardTransactionsGetAllRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string SmartCardTransactionsGetAllRest(); //gest all of the available smartcard transactions

        [OperationContract]
        [WebGet(UriTemplate = "SmartCardCountersGetAllRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string SmartCardCountersGetAllRest(); //gets all of the smart cards counter

        [OperationContract]
        [WebGet(UriTemplate = "SmartCardGetDumpRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string SmartCardGetDumpRest(); //gets of all of the readable binary data on the smart card

        /// <summary>
        /// Both values travel as URI path segments, so CardData must be URI-safe and is bounded by
        /// URL length limits. The length is a separate segment and is not derived from the data.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SmartCardWriteDataRest/{CardDataLength}/{CardData}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string SmartCardWriteDataRest(string CardDataLength, string CardData); //writes the requested data to the smart card 

        /// <summary>
        /// With Wrapped body style and two parameters, the JSON body must be an object with "token"
        /// and "serverUrl" members. A bare string will not bind.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/SmartCardWriteContractRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string SmartCardWriteContractRest(string token, string serverUrl); //writes a contract to the card

        /// <summary>
        /// The URI is SmartCardContractDeleteRest while the operation is
        /// SmartCardDeleteContractRest, so clients must call the URI name.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/SmartCardContractDeleteRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string SmartCardDeleteContractRest(string token, string serverUrl); //removes a contract from the card

        /// <summary>
        /// Same wrapped body shape as SmartCardWriteContractRest: an object with "token" and
        /// "serverUrl".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/SmartCardWriteContractAndProfileRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string SmartCardWriteContractAndProfileRest(string token, string serverUrl); //writes a contract and the profile to the card

        [OperationContract]
        [WebGet(UriTemplate = "GetLastSCEngineStateRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string GetLastSCEngineStateRest(); //gets the state of the last operation performed by the smartcard engine

        /// <summary>
        /// The mode arrives as a URI string, and its accepted values are defined by the
        /// implementation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SetDebugModeRest/{mode}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void SetDebugModeRest(string mode); //turn service debug mode on / off

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SmartCardCloseRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void SmartCardCloseRest();

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "DisconnectFromCardReaderRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void DisconnectFromCardReaderRest(); //close card reader (device) connection

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "RestartServiceRest", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void RestartServiceRest(); //restarts the service

    }
}
