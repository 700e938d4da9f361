/*
 * Adds a named string header to a WCF message and returns the same message for chaining. A message
 * with MessageVersion.None has no SOAP envelope, so the value goes into the HTTP response
 * property's headers, created first if absent. Any other message gets a SOAP header built from the
 * name's local part and namespace.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Linq;

namespace WelvaLix.ClassExtensions
{
    public static class MessageExtension
    {
        public static Message AddHeader(this Message message, XName name, string value)
        {
            if (message.Version == MessageVersion.None)
            {
                object httpResponseMessageProperty;
                if(!message.Properties.TryGetValue(HttpResponseMessageProperty.Name, out httpResponseMessageProperty))
                {
                    httpResponseMessageProperty = new HttpResponseMessageProperty();
                    message.Properties.Add(HttpResponseMessageProperty.Name, httpResponseMessageProperty);
                }
                ((dynamic)httpResponseMessageProperty).Headers.Add(name.LocalName, value);
                return message;
            }

            var messageHeader = new MessageHeader<string>(value);
            message.Headers.Add(messageHeader.GetUntypedHeader(name.LocalName, name.NamespaceName));
            return message;
        }
    }
}
