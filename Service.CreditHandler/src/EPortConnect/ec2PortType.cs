using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Service.CreditHandler.EPortConnect
{
    // CODEGEN: Generating message contract since the wrapper name (replenishEncryptedRequest) of message replenishEncryptedRequest does not match the default value (replenishEncrypted)
    // CODEGEN: Generating message contract since the wrapper name (replenishPlainRequest) of message replenishPlainRequest does not match the default value (replenishPlain)
    // CODEGEN: Generating message contract since the wrapper name (getCardInfoEncryptedRequest) of message getCardInfoEncryptedRequest does not match the default value (getCardInfoEncrypted)
    // CODEGEN: Generating message contract since the wrapper name (batchRequest) of message batchRequest does not match the default value (batch)
    // CODEGEN: Generating message contract since the wrapper name (getCardInfoPlainRequest) of message getCardInfoPlainRequest does not match the default value (getCardInfoPlain)
    // CODEGEN: Generating message contract since the wrapper name (tokenizeEncryptedRequest) of message tokenizeEncryptedRequest does not match the default value (tokenizeEncrypted)
    // CODEGEN: Generating message contract since the wrapper name (tokenizePlainRequest) of message tokenizePlainRequest does not match the default value (tokenizePlain)
    // CODEGEN: Generating message contract since the wrapper name (processUpdatesRequest) of message processUpdatesRequest does not match the default value (processUpdates)
    // CODEGEN: Generating message contract since the wrapper name (replenishCashRequest) of message replenishCashRequest does not match the default value (replenishCash)
    // CODEGEN: Generating message contract since the wrapper name (getCardIdPlainRequest) of message getCardIdPlainRequest does not match the default value (getCardIdPlain)
    // CODEGEN: Generating message contract since the wrapper name (getCardIdEncryptedRequest) of message getCardIdEncryptedRequest does not match the default value (getCardIdEncrypted)
    // CODEGEN: Generating message contract since the wrapper name (cashRequest) of message cashRequest does not match the default value (cash)
    // CODEGEN: Generating message contract since the wrapper name (chargePlainRequest) of message chargePlainRequest does not match the default value (chargePlain)
    // CODEGEN: Generating message contract since the wrapper name (authEncryptedRequest) of message authEncryptedRequest does not match the default value (authEncrypted)
    // CODEGEN: Generating message contract since the wrapper name (chargeEncryptedRequest) of message chargeEncryptedRequest does not match the default value (chargeEncrypted)
    // CODEGEN: Generating message contract since the wrapper name (uploadFileRequest) of message uploadFileRequest does not match the default value (uploadFile)
    // CODEGEN: Generating message contract since the wrapper name (uploadDeviceInfoRequest) of message uploadDeviceInfoRequest does not match the default value (uploadDeviceInfo)
    // CODEGEN: Generating message contract since the wrapper name (untokenizeRequest) of message untokenizeRequest does not match the default value (untokenize)
    // CODEGEN: Generating message contract since the wrapper name (authPlainRequest) of message authPlainRequest does not match the default value (authPlain)
    // CODEGEN: Generating message contract since the wrapper name (retokenizeRequest) of message retokenizeRequest does not match the default value (retokenize)
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace="urn:ec2.usatech.com", ConfigurationName="EPortConnect.ec2PortType")]
    public interface ec2PortType
    {

        // CODEGEN: Generating message contract since the operation replenishEncrypted is neither RPC nor document wrapped.
        [OperationContract(Action="urn:replenishEncrypted", ReplyAction="urn:replenishEncryptedResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        replenishEncryptedResponse replenishEncrypted(replenishEncryptedRequest request);

        [OperationContract(Action="urn:replenishEncrypted", ReplyAction="urn:replenishEncryptedResponse")]
        Task<replenishEncryptedResponse> replenishEncryptedAsync(replenishEncryptedRequest request);

        // CODEGEN: Generating message contract since the operation replenishPlain is neither RPC nor document wrapped.
        [OperationContract(Action="urn:replenishPlain", ReplyAction="urn:replenishPlainResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        replenishPlainResponse replenishPlain(replenishPlainRequest request);

        [OperationContract(Action="urn:replenishPlain", ReplyAction="urn:replenishPlainResponse")]
        Task<replenishPlainResponse> replenishPlainAsync(replenishPlainRequest request);

        // CODEGEN: Generating message contract since the operation getCardInfoEncrypted is neither RPC nor document wrapped.
        [OperationContract(Action="urn:getCardInfoEncrypted", ReplyAction="urn:getCardInfoEncryptedResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        getCardInfoEncryptedResponse getCardInfoEncrypted(getCardInfoEncryptedRequest request);

        [OperationContract(Action="urn:getCardInfoEncrypted", ReplyAction="urn:getCardInfoEncryptedResponse")]
        Task<getCardInfoEncryptedResponse> getCardInfoEncryptedAsync(getCardInfoEncryptedRequest request);

        // CODEGEN: Generating message contract since the operation batch is neither RPC nor document wrapped.
        [OperationContract(Action="urn:batch", ReplyAction="urn:batchResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        batchResponse batch(batchRequest request);
        
        [OperationContract(Action="urn:batch", ReplyAction="urn:batchResponse")]
        Task<batchResponse> batchAsync(batchRequest request);
        
        // CODEGEN: Generating message contract since the operation getCardInfoPlain is neither RPC nor document wrapped.
        [OperationContract(Action="urn:getCardInfoPlain", ReplyAction="urn:getCardInfoPlainResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        getCardInfoPlainResponse getCardInfoPlain(getCardInfoPlainRequest request);
        
        [OperationContract(Action="urn:getCardInfoPlain", ReplyAction="urn:getCardInfoPlainResponse")]
        Task<getCardInfoPlainResponse> getCardInfoPlainAsync(getCardInfoPlainRequest request);
        
        // CODEGEN: Generating message contract since the operation tokenizeEncrypted is neither RPC nor document wrapped.
        [OperationContract(Action="urn:tokenizeEncrypted", ReplyAction="urn:tokenizeEncryptedResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        tokenizeEncryptedResponse tokenizeEncrypted(tokenizeEncryptedRequest request);
        
        [OperationContract(Action="urn:tokenizeEncrypted", ReplyAction="urn:tokenizeEncryptedResponse")]
        Task<tokenizeEncryptedResponse> tokenizeEncryptedAsync(tokenizeEncryptedRequest request);
        
        // CODEGEN: Generating message contract since the operation tokenizePlain is neither RPC nor document wrapped.
        [OperationContract(Action="urn:tokenizePlain", ReplyAction="urn:tokenizePlainResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        tokenizePlainResponse tokenizePlain(tokenizePlainRequest request);
        
        [OperationContract(Action="urn:tokenizePlain", ReplyAction="urn:tokenizePlainResponse")]
        Task<tokenizePlainResponse> tokenizePlainAsync(tokenizePlainRequest request);
        
        // CODEGEN: Generating message contract since the operation processUpdates is neither RPC nor document wrapped.
        [OperationContract(Action="urn:processUpdates", ReplyAction="urn:processUpdatesResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        processUpdatesResponse processUpdates(processUpdatesRequest request);
        
        [OperationContract(Action="urn:processUpdates", ReplyAction="urn:processUpdatesResponse")]
        Task<processUpdatesResponse> processUpdatesAsync(processUpdatesRequest request);
        
        // CODEGEN: Generating message contract since the operation replenishCash is neither RPC nor document wrapped.
        [OperationContract(Action="urn:replenishCash", ReplyAction="urn:replenishCashResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        replenishCashResponse replenishCash(replenishCashRequest request);
        
        [OperationContract(Action="urn:replenishCash", ReplyAction="urn:replenishCashResponse")]
        Task<replenishCashResponse> replenishCashAsync(replenishCashRequest request);
        
        // CODEGEN: Generating message contract since the operation getCardIdPlain is neither RPC nor document wrapped.
        [OperationContract(Action="urn:getCardIdPlain", ReplyAction="urn:getCardIdPlainResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        getCardIdPlainResponse getCardIdPlain(getCardIdPlainRequest request);
        
        [OperationContract(Action="urn:getCardIdPlain", ReplyAction="urn:getCardIdPlainResponse")]
        Task<getCardIdPlainResponse> getCardIdPlainAsync(getCardIdPlainRequest request);
        
        // CODEGEN: Generating message contract since the operation getCardIdEncrypted is neither RPC nor document wrapped.
        [OperationContract(Action="urn:getCardIdEncrypted", ReplyAction="urn:getCardIdEncryptedResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        getCardIdEncryptedResponse getCardIdEncrypted(getCardIdEncryptedRequest request);
        
        [OperationContract(Action="urn:getCardIdEncrypted", ReplyAction="urn:getCardIdEncryptedResponse")]
        Task<getCardIdEncryptedResponse> getCardIdEncryptedAsync(getCardIdEncryptedRequest request);
        
        // CODEGEN: Generating message contract since the operation cash is neither RPC nor document wrapped.
        [OperationContract(Action="urn:cash", ReplyAction="urn:cashResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        cashResponse cash(cashRequest request);
        
        [OperationContract(Action="urn:cash", ReplyAction="urn:cashResponse")]
        Task<cashResponse> cashAsync(cashRequest request);
        
        // CODEGEN: Generating message contract since the operation chargePlain is neither RPC nor document wrapped.
        [OperationContract(Action="urn:chargePlain", ReplyAction="urn:chargePlainResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        chargePlainResponse chargePlain(chargePlainRequest request);
        
        [OperationContract(Action="urn:chargePlain", ReplyAction="urn:chargePlainResponse")]
        Task<chargePlainResponse> chargePlainAsync(chargePlainRequest request);
        
        // CODEGEN: Generating message contract since the operation authEncrypted is neither RPC nor document wrapped.
        [OperationContract(Action="urn:authEncrypted", ReplyAction="urn:authEncryptedResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        authEncryptedResponse authEncrypted(authEncryptedRequest request);
        
        [OperationContract(Action="urn:authEncrypted", ReplyAction="urn:authEncryptedResponse")]
        Task<authEncryptedResponse> authEncryptedAsync(authEncryptedRequest request);
        
        // CODEGEN: Generating message contract since the operation chargeEncrypted is neither RPC nor document wrapped.
        [OperationContract(Action="urn:chargeEncrypted", ReplyAction="urn:chargeEncryptedResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        chargeEncryptedResponse chargeEncrypted(chargeEncryptedRequest request);
        
        [OperationContract(Action="urn:chargeEncrypted", ReplyAction="urn:chargeEncryptedResponse")]
        Task<chargeEncryptedResponse> chargeEncryptedAsync(chargeEncryptedRequest request);
        
        // CODEGEN: Generating message contract since the operation uploadFile is neither RPC nor document wrapped.
        [OperationContract(Action="urn:uploadFile", ReplyAction="urn:uploadFileResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        uploadFileResponse uploadFile(uploadFileRequest request);
        
        [OperationContract(Action="urn:uploadFile", ReplyAction="urn:uploadFileResponse")]
        Task<uploadFileResponse> uploadFileAsync(uploadFileRequest request);
        
        // CODEGEN: Generating message contract since the operation uploadDeviceInfo is neither RPC nor document wrapped.
        [OperationContract(Action="urn:uploadDeviceInfo", ReplyAction="urn:uploadDeviceInfoResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        uploadDeviceInfoResponse uploadDeviceInfo(uploadDeviceInfoRequest request);
        
        [OperationContract(Action="urn:uploadDeviceInfo", ReplyAction="urn:uploadDeviceInfoResponse")]
        Task<uploadDeviceInfoResponse> uploadDeviceInfoAsync(uploadDeviceInfoRequest request);
        
        // CODEGEN: Generating message contract since the operation untokenize is neither RPC nor document wrapped.
        [OperationContract(Action="urn:untokenize", ReplyAction="urn:untokenizeResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        untokenizeResponse untokenize(untokenizeRequest request);
        
        [OperationContract(Action="urn:untokenize", ReplyAction="urn:untokenizeResponse")]
        Task<untokenizeResponse> untokenizeAsync(untokenizeRequest request);
        
        // CODEGEN: Generating message contract since the operation authPlain is neither RPC nor document wrapped.
        [OperationContract(Action="urn:authPlain", ReplyAction="urn:authPlainResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        authPlainResponse authPlain(authPlainRequest request);
        
        [OperationContract(Action="urn:authPlain", ReplyAction="urn:authPlainResponse")]
        Task<authPlainResponse> authPlainAsync(authPlainRequest request);
        
        // CODEGEN: Generating message contract since the operation retokenize is neither RPC nor document wrapped.
        [OperationContract(Action="urn:retokenize", ReplyAction="urn:retokenizeResponse")]
        [XmlSerializerFormat(SupportFaults=true)]
        retokenizeResponse retokenize(retokenizeRequest request);
        
        [OperationContract(Action="urn:retokenize", ReplyAction="urn:retokenizeResponse")]
        Task<retokenizeResponse> retokenizeAsync(retokenizeRequest request);
    }
}
