/*
 * Declares the gateway's single DoTransaction operation and a client that wraps a PosRequest in
 * the request message, sends it and unwraps the PosResponse.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Service.CreditHandler.HeartlandPortico
{
    [ServiceContract(Namespace = "http://Hps.Exchange.PosGateway")]
    public interface PosGatewayInterface
    {
        /// <summary>
        /// XmlSerializerFormat makes the XmlSerializer attributes in PosTypes decide the wire XML;
        /// ReplyAction "*" accepts a reply with any action.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DoTransactionResponse DoTransaction(DoTransactionRequest request);
    }

    /// <summary>
    /// Unwrapped, so PosRequest is the body's root element, with no operation wrapper around it.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class DoTransactionRequest
    {
        [MessageBodyMember(Namespace = "http://Hps.Exchange.PosGateway", Order = 0)]
        public PosRequest PosRequest;
    }

    [MessageContract(IsWrapped = false)]
    public class DoTransactionResponse
    {
        [MessageBodyMember(Namespace = "http://Hps.Exchange.PosGateway", Order = 0)]
        public PosResponse PosResponse;
    }

    public class PosGatewayInterfaceClient : ClientBase<PosGatewayInterface>
    {
        public PosGatewayInterfaceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public PosResponse DoTransaction(PosRequest PosRequest)
        {
            return Channel.DoTransaction(new DoTransactionRequest { PosRequest = PosRequest }).PosResponse;
        }
    }
}
