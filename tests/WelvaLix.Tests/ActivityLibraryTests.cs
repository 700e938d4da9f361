/*
 * Checks the workflow activities and message extensions in isolation: SendHttpRequest runs through
 * WorkflowInvoker against a one-shot local Listener, AddHeader is tried on SOAP and plain
 * messages, and a WCF host built from configuration serves EchoService. Each test inspects what
 * the listener received or what came back in the reply.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml.Linq;
using WelvaLix.ActivityLibrary;
using WelvaLix.ClassExtensions;
using Xunit;

namespace WelvaLix.Tests
{
    public class EchoService : IEcho
    {
        /// <summary>
        /// Replies with a fixed "served" body and action "urn:echo", whatever the request body
        /// holds, and keeps the request's message version.
        /// </summary>
        public Message Echo(Message request)
        {
            // Gives the reply an HTTP response property, the object through which WCF's HTTP
            // transport carries response headers and status, so later stages of the host can add
            // headers to it.
            OperationContext.Current.OutgoingMessageProperties[HttpResponseMessageProperty.Name] = new HttpResponseMessageProperty();
            return Message.CreateMessage(request.Version, "urn:echo", "served");
        }
    }

    public class ActivityLibraryTests
    {
        /// <summary>
        /// Runs the activity with no inputs and a one-minute timeout and returns its outputs; for
        /// an Activity&lt;TResult&gt; the value is under the key "Result".
        /// </summary>
        static IDictionary<string, object> Invoke(Activity activity)
        {
            return new WorkflowInvoker(activity).Invoke(new Dictionary<string, object>(), TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void SendHttpRequestSendsMethodHeadersAndContent()
        {
            // Listener answers once, with status 201 and the UTF-8 bytes of "made", and records
            // method, path, headers and body.
            using (var listener = new Listener(201, Encoding.UTF8.GetBytes("made")))
            {
                var response = (HttpResponseMessage)Invoke(new SendHttpRequest
                {
                    Method = HttpMethods.PUT,
                    AddressUri = listener.Address + "items",
                    Content = new StringContent("body"),
                    Headers = new NameValueCollection { { "X-Test", "1" } }
                })["Result"];
                Assert.Equal("made", response.Content.ReadAsStringAsync().Result);
                // Item1 joins the HTTP method and the path with query, so a PUT to Address +
                // "items" is recorded as "PUT /items".
                Assert.Equal("PUT /items", listener.Received.Result.Item1);
                Assert.Equal("1", listener.Received.Result.Item2["X-Test"]);
                Assert.Equal("body", listener.Received.Result.Item3);
            }
        }

        [Fact]
        public void NonSuccessStatusThrowsUnlessAllowed()
        {
            using (var listener = new Listener(404))
            {
                // With the default EnsureSuccessStatusCode, the 404 becomes an
                // HttpRequestException; the cast gives null the HttpContent type for the
                // assignment.
                var ex = Assert.Throws<HttpRequestException>(() => Invoke(
                    new SendHttpRequest { Method = HttpMethods.GET, AddressUri = listener.Address, Content = (HttpContent)null }));
                // The exception's Data carries the activity name, target address and method, so a
                // failure can be traced without the request object.
                Assert.Equal("SendHttpRequest", ex.Data["Location"]);
                Assert.Equal(listener.Address, ex.Data["Uri"]);
                Assert.Equal("GET", ex.Data["Method"]);
            }
            // A second Listener is needed because each one serves only a single exchange.
            using (var listener = new Listener(404))
            {
                var response = (HttpResponseMessage)Invoke(new SendHttpRequest
                {
                    Method = HttpMethods.DELETE,
                    AddressUri = listener.Address,
                    Content = (HttpContent)null,
                    EnsureSuccessStatusCode = false
                })["Result"];
                // With EnsureSuccessStatusCode off, the 404 response is returned as the Result
                // instead of being thrown.
                Assert.Equal(404, (int)response.StatusCode);
            }
        }

        [Fact]
        public void AddHeaderWritesSoapOrHttpHeaders()
        {
            var name = XName.Get("Trace", "urn:headers");
            // With a SOAP version the header lands in the SOAP envelope under the XName's
            // namespace.
            var soap = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "urn:test").AddHeader(name, "1");
            Assert.Equal("1", soap.Headers.GetHeader<string>("Trace", "urn:headers"));

            // MessageVersion.None has no envelope headers, so AddHeader writes the value into the
            // HTTP response property by local name only.
            var plain = Message.CreateMessage(MessageVersion.None, "urn:test").AddHeader(name, "2");
            Assert.Equal("2", ((HttpResponseMessageProperty)plain.Properties[HttpResponseMessageProperty.Name]).Headers["Trace"]);
        }

        [Fact]
        public void HttpHeadersMoverAddsTheReplyHeader()
        {
            var host = new ServiceHost(typeof(EchoService));
            host.Open();
            try
            {
                var content = new StringContent("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>"
                    + "<string xmlns=\"http://schemas.microsoft.com/2003/10/Serialization/\">hi</string></s:Body></s:Envelope>", Encoding.UTF8, "text/xml");
                // The SOAPAction header routes the SOAP 1.1 envelope to the Echo operation, whose
                // Action is "urn:echo".
                content.Headers.Add("SOAPAction", "\"urn:echo\"");
                var response = new HttpClient().PostAsync("http://127.0.0.1:18081/echo", content).Result;
                // EchoService never sets "abcd", so the header can only come from the host's
                // configured pipeline acting on the reply's HTTP property.
                Assert.Equal("12121212121", response.Headers.GetValues("abcd").Single());
            }
            finally
            {
                // Closing in finally frees the port even when the request or the assertion fails.
                host.Close();
            }
        }
    }
}
