/*
 * An endpoint behavior that, when Enabled, asks the service for gzip-compressed HTTP responses
 * (Accept-Encoding: gzip on every request). The compressed replies are unzipped by the
 * CompressionMessageEncodingBindingElement's encoder, which reads any gzip body it gets.
 */
namespace Zalvizo.DswsApi.WcfCompressionUtil
{
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    internal sealed class HttpAutoDecompressBehavior : IEndpointBehavior
    {
        /// <summary>
        /// Whether compressed responses are asked for.
        /// </summary>
        public bool Enabled { get; set; }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            if (Enabled)
            {
                clientRuntime.MessageInspectors.Add(new AcceptGZipInspector());
            }
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        private sealed class AcceptGZipInspector : IClientMessageInspector
        {
            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                object property;
                if (!request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out property))
                {
                    property = new HttpRequestMessageProperty();
                    request.Properties.Add(HttpRequestMessageProperty.Name, property);
                }
                ((HttpRequestMessageProperty)property).Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
                return null;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState)
            {
            }
        }
    }
}
