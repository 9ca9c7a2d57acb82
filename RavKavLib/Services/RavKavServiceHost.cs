/*
 * Starts one WCF ServiceHost for RavKavService with two endpoints: a WebHttpBinding endpoint for
 * IRavKavServiceRest, used by web pages, and an unsecured NetTcp endpoint for IRavKavService. Only
 * the REST endpoint gets RestBehavior, which replaces the request formatter for two kinds of
 * operation and leaves the others to WebHttpBehavior. Each formatter is chosen per operation when
 * the host opens and only reads requests; replies go through the base behavior's reply formatter,
 * so both SerializeReply methods just throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace RavKavLib.Services
{
    /// <summary>
    /// Hosts RavKavService: the REST endpoint (IRavKavServiceRest, JSON) for web pages and the
    /// internal WCF endpoint (IRavKavService, NetTcp).
    /// </summary>
    public static class RavKavServiceHost
    {
        /// <summary>
        /// The host is already open when it is returned; the caller owns it, and disposing it
        /// closes both endpoints, which is what Program's using block relies on.
        /// </summary>
        public static ServiceHost Open(Uri restAddress, Uri internalAddress)
        {
            var host = new ServiceHost(typeof(RavKavService));
            // With Exact comparison a request must name the host exactly as restAddress does, e.g.
            // localhost rather than the machine name.
            var rest = host.AddServiceEndpoint(typeof(IRavKavServiceRest), new WebHttpBinding { HostNameComparisonMode = HostNameComparisonMode.Exact }, restAddress);
            rest.Behaviors.Add(new RestBehavior());
            // SecurityMode.None means no transport security or credentials here, so a client must
            // use the same setting, as the tests' ChannelFactory does.
            host.AddServiceEndpoint(typeof(IRavKavService), new NetTcpBinding(SecurityMode.None), internalAddress);
            host.Open();
            return host;
        }
    }

    /// <summary>
    /// WebHttpBehavior with the request formatters that Mono gets wrong: a catch-all path
    /// segment ({*name}) is bound to the whole path instead of the segments it matched, and a
    /// Wrapped body of several parameters is never read.
    /// </summary>
    internal class RestBehavior : WebHttpBehavior
    {
        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
        {
            var get = operation.Behaviors.Find<WebGetAttribute>();
            // Each operation is expected to carry WebGet or WebInvoke; when WebGet is absent, the
            // template is read from WebInvoke.
            var template = get != null ? get.UriTemplate : operation.Behaviors.Find<WebInvokeAttribute>().UriTemplate;
            var parts = operation.Messages[0].Body.Parts;
            if (template.Contains("{*"))
                return new CatchAllFormatter(new UriTemplate(template), endpoint.Address.Uri, parts.First(p => template.Contains("{*" + p.Name + "}")).Index);
            // Several parameters and no template variable means every value has to come from a
            // JSON object body, e.g. {"token":"t","serverUrl":"u"} fills both parameters by name.
            if (parts.Count > 1 && !template.Contains("{"))
                return new WrappedJsonFormatter(parts);
            return base.GetRequestDispatchFormatter(operation, endpoint);
        }

        private class CatchAllFormatter : IDispatchMessageFormatter
        {
            private readonly UriTemplate template;
            private readonly Uri baseAddress;
            private readonly int index;

            public CatchAllFormatter(UriTemplate template, Uri baseAddress, int index)
            {
                this.template = template;
                this.baseAddress = baseAddress;
                this.index = index;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                // Matching the request URI against the template again gives only the segments that
                // the wildcard took: for template x/{*path} and a request to base/x/a/b they are a
                // and b, stored as "a/b".
                parameters[index] = string.Join("/", template.Match(baseAddress, message.Headers.To).WildcardPathSegments);
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Reads {"name": value, ...}: each member of the JSON root into the parameter of its name.
        /// </summary>
        private class WrappedJsonFormatter : IDispatchMessageFormatter
        {
            private readonly IEnumerable<MessagePartDescription> parts;

            public WrappedJsonFormatter(IEnumerable<MessagePartDescription> parts)
            {
                this.parts = parts;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                // An empty body leaves the parameter array as WCF handed it in.
                if (message.IsEmpty)
                    return;
                var reader = message.GetReaderAtBodyContents();
                // WCF's JSON reader presents the body as XML: an element named root whose child
                // elements are the object's members.
                reader.ReadStartElement("root");
                while (reader.IsStartElement())
                {
                    // A member that names no parameter is skipped, a parameter with no member
                    // stays unset, and a repeated member overwrites the earlier value; both Skip
                    // and ReadObject move past the element, which keeps the loop advancing.
                    var part = parts.FirstOrDefault(p => p.Name == reader.LocalName);
                    if (part == null)
                        reader.Skip();
                    else
                        parameters[part.Index] = new DataContractJsonSerializer(part.Type, part.Name).ReadObject(reader);
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                throw new NotSupportedException();
            }
        }
    }
}
