/*
 * Client for the remote SAM SOAP service: each method hands its arguments unchanged to the
 * ClientBase channel for the RemoteSam contract and returns the service's string answer. The four
 * message-contract classes carry only their wrapper names in the tempuri namespace.
 */
namespace RavKavLib.RemoteSamWsRef {
    using System;

    public partial class RemoteSamSoapClient : System.ServiceModel.ClientBase<RemoteSamSoap> {

        /// <summary>
        /// Binding and address are passed in, so this client needs no endpoint entry in the
        /// .config.
        /// </summary>
        public RemoteSamSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress) {
        }

        /// <summary>
        /// Returns the server's answer as a raw string; this client does not parse it or check it.
        /// </summary>
        public string OpenTransactionGarvivanWWW(int StepNo, int TransCode, string token, int operatorId, long smartCardNumber, string cardDumpData, string server) {
            return base.Channel.OpenTransactionGarvivanWWW(StepNo, TransCode, token, operatorId, smartCardNumber, cardDumpData, server);
        }

        /// <summary>
        /// stepNo, fDate and smartCardNumber are sent as given, so keeping them in step with the
        /// open transaction is up to the caller.
        /// </summary>
        public string RunTransactionWww(int stepNo, int inApduLength, string inApduPtr, string fDate, long smartCardNumber) {
            return base.Channel.RunTransactionWww(stepNo, inApduLength, inApduPtr, fDate, smartCardNumber);
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName="OpenTransactionWithData", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class OpenTransactionWithDataRequest {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName="OpenTransactionWithDataResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class OpenTransactionWithDataResponse {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName="RunTransaction", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class RunTransactionRequest {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName="RunTransactionResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class RunTransactionResponse {
    }
}
