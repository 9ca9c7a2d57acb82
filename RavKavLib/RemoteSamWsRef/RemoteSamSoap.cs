namespace RavKavLib.RemoteSamWsRef {
    using System;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="RemoteSamWsRef.RemoteSamSoap")]
    public interface RemoteSamSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CheckSAMReaderWS", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool CheckSAMReaderWS();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/OpenTransaction_test", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string OpenTransaction_test();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetFileData", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetFileData(string FileName, string FileData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/OpenTransactionGarvivanWWW", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string OpenTransactionGarvivanWWW(int StepNo, int TransCode, string token, int operatorId, long smartCardNumber, string cardDumpData, string server);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/OpenTransactionGarvivan", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string OpenTransactionGarvivan(int StepNo, int TransCode, string token, int operatorId, long smartCardNumber, string cardDumpData, string server);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/OpenTransactionWww", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string OpenTransactionWww(int stepNo, int transCode, string token, long smartCardNumber);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/OpenCancelTransaction", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string OpenCancelTransaction(int StepNo, int TransCode, string Token, ulong smartCardNumber, int CounetrValue, string ContractNo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/OpenTransaction", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string OpenTransaction(int StepNo, int TransCode, string Token, ulong smartCardNumber);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/OpenTransactionWithDataWww", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string OpenTransactionWithDataWww(int stepNo, int transCode, int inApduLength, string inApduPtr, string dumpData, ulong smartCardNumber);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/OpenTransactionWithData", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        OpenTransactionWithDataResponse OpenTransactionWithData(OpenTransactionWithDataRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RunTransactionWww", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string RunTransactionWww(int stepNo, int inApduLength, string inApduPtr, string fDate, long smartCardNumber);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RunTransaction", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        RunTransactionResponse RunTransaction(RunTransactionRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/PurchaseAfterVerify", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string PurchaseAfterVerify(string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AlvotiaPurchase", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void AlvotiaPurchase(string token, int companyId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CantWriteToSmartCard", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void CantWriteToSmartCard(string token, ulong smartCardNumber, string msg);
    }
}
