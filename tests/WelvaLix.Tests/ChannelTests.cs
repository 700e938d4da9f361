/*
 * Drives requests through the net.wf channel end to end and checks how it finds, runs and answers
 * workflows. Requests name a workflow by a query in the address or in SOAP or HTTP headers, the
 * workflow gets the message as _inMessage and the reply is its _outMessage or a fault. Other tests
 * cover refused addresses and workflows, a configured client endpoint, WfHelper called directly,
 * and the user name and password the workflow's blob metadata may demand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.IdentityModel.Tokens;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Xml.Linq;
using WelvaLix.WorkflowChannel;
using Xunit;

namespace WelvaLix.Tests
{
    public class ChannelTests
    {
        /// <summary>
        /// Namespace of the "Query" and "Event" headers that can carry the workflow query.
        /// </summary>
        const string Core = "urn:property_insight/2009/09/ms/core";
        /// <summary>
        /// Declares the _content argument that SendHttpRequest's Content binds to in the workflows
        /// built here.
        /// </summary>
        const string Content = "<x:Property Name=\"_content\" Type=\"InArgument(h:HttpContent)\" />";

        /// <summary>
        /// A SOAP 1.2 message with WS-Addressing, action "urn:test" and a string body, the shape
        /// the echo workflow returns unchanged.
        /// </summary>
        static Message NewRequest(string text = "hi")
        {
            return Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "urn:test", text);
        }

        [Fact]
        public void RequestRepliesWithTheWorkflowsOutMessage()
        {
            Assert.Equal("ping", Repository.Request("net.wf://repository/tests?xaml=echo.xaml", NewRequest("ping")).GetBody<string>());

            // A workflow whose body is empty never assigns _outMessage.
            Repository.Put("unset.xaml", Repository.Workflow(""));
            var reply = Repository.Request("net.wf://repository/tests?xaml=unset.xaml");
            // With no out message the reply is empty and its action is the request action plus
            // "Response", here "urn:testResponse".
            Assert.Equal("urn:testResponse", reply.Headers.Action);
            Assert.True(reply.IsEmpty);
        }

        [Fact]
        public void SendRunsTheWorkflow()
        {
            using (var listener = new Listener())
            {
                Repository.Put("post.xaml", Repository.Workflow(
                    "<w:SendHttpRequest Method=\"POST\" AddressUri=\"" + listener.Address + "sent\" Content=\"[_content]\" />", Repository.Members + Content));
                // An output channel is one-way, so the only evidence the workflow ran is what the
                // listener recorded.
                var channel = Repository.Factory<IOutputChannel>().CreateChannel(new EndpointAddress("net.wf://repository/tests?xaml=post.xaml"));
                channel.Open();
                channel.Send(NewRequest());
                Assert.Equal("POST /sent", listener.Received.Result.Item1);
            }
        }

        [Fact]
        public void RunGivesTheOutMessageOrTheFault()
        {
            var request = NewRequest("ping");
            request.Headers.To = new Uri("net.wf://repository/tests?xaml=echo.xaml");
            // CreateWorkflowApplication takes the workflow address from the message's To header
            // and reads storage through the given connection string.
            var application = WfHelper.CreateWorkflowApplication(request, "UseDevelopmentStorage=true", null);
            Assert.Equal("ping", WfHelper.Run(application, TimeSpan.FromMinutes(1), request).GetBody<string>());

            using (var listener = new Listener(500))
            {
                Repository.Put("failing.xaml", Repository.Workflow(
                    "<w:SendHttpRequest Method=\"GET\" AddressUri=\"" + listener.Address + "\" Content=\"[_content]\" />", Repository.Members + Content));
                request = NewRequest();
                request.Headers.To = new Uri("net.wf://repository/tests?xaml=failing.xaml");
                application = WfHelper.CreateWorkflowApplication(request, "UseDevelopmentStorage=true", null);
                // The listener answers 500, SendHttpRequest throws, and Run turns the failure into
                // a fault reply instead of throwing.
                var reply = WfHelper.Run(application, TimeSpan.FromMinutes(1), request);
                Assert.Equal("urn:testResponse", reply.Headers.Action);
                // int.MaxValue lets the whole fault be buffered when read; the reason text
                // includes the status code.
                Assert.Contains("500", MessageFault.CreateFault(reply, int.MaxValue).Reason.GetMatchingTranslation().Text);
            }
        }

        [Fact]
        public void ConfiguredEndpointReachesTheRepository()
        {
            // "echo" names a client endpoint in the application configuration that reaches the
            // repository over the workflow binding.
            var factory = new ChannelFactory<IEcho>("echo");
            var reply = factory.CreateChannel().Echo(Message.CreateMessage(factory.Endpoint.Binding.MessageVersion, "urn:echo", "config"));
            Assert.Equal("config", reply.GetBody<string>());

            var binding = new CustomBinding(new WorkflowTransportBindingElement { RepositorySettingName = "Repository" });
            // The binding element offers no duplex channel shape.
            Assert.False(binding.CanBuildChannelFactory<IDuplexChannel>());
            var requestFactory = Repository.Factory<IRequestChannel>();
            // Only net.wf addresses are accepted; an http address is refused when the channel is
            // created.
            Assert.Throws<ArgumentException>(() => requestFactory.CreateChannel(new EndpointAddress("http://127.0.0.1/tests?xaml=echo.xaml")));
        }

        [Fact]
        public void QueryComesFromTheAddressOrTheHeaders()
        {
            var request = NewRequest("header");
            // The address has no query, so the SOAP "Query" header supplies "xaml=echo.xaml".
            request.Headers.Add(MessageHeader.CreateHeader("Query", Core, "xaml=echo.xaml"));
            Assert.Equal("header", Repository.Request("net.wf://repository/tests", request).GetBody<string>());

            request = NewRequest("event");
            // An "Event" header names the workflow by the text of its Key element.
            request.Headers.Add(MessageHeader.CreateHeader("Event", Core, new XElement(XName.Get("Key", Core), "echo.xaml")));
            Assert.Equal("event", Repository.Request("net.wf://repository/tests", request).GetBody<string>());

            // MessageVersion.None has no SOAP headers, so the same two options come from HTTP
            // request headers.
            request = Message.CreateMessage(MessageVersion.None, "urn:test", "http");
            var http = new HttpRequestMessageProperty();
            http.Headers["Query"] = "xaml=echo.xaml";
            request.Properties[HttpRequestMessageProperty.Name] = http;
            Assert.Equal("http", Repository.Request("net.wf://repository/tests", request).GetBody<string>());

            request = Message.CreateMessage(MessageVersion.None, "urn:test", "json");
            http = new HttpRequestMessageProperty();
            // Over HTTP the Event header is JSON, with "@xmlns" standing for the element's
            // namespace and "Key" for the child element.
            http.Headers["Event"] = "{\"@xmlns\":\"" + Core + "\",\"Key\":\"echo.xaml\"}";
            request.Properties[HttpRequestMessageProperty.Name] = http;
            Assert.Equal("json", Repository.Request("net.wf://repository/tests", request).GetBody<string>());
        }

        [Fact]
        public void BadQueriesAndWorkflowsAreRefused()
        {
            // This workflow declares _inMessage and _outMessage but no _metadata, which is why it
            // is refused as missing arguments.
            Repository.Put("nometadata.xaml", Repository.Workflow(Repository.Echo,
                "<x:Property Name=\"_inMessage\" Type=\"InArgument(s:Message)\" /><x:Property Name=\"_outMessage\" Type=\"OutArgument(s:Message)\" />"));
            // Maps each refused address to a fragment of its error message: no query, a key
            // without value, no "xaml" key, an authority other than "repository", and a workflow
            // lacking the required arguments.
            var errors = new Dictionary<string, string>
            {
                { "net.wf://repository/tests", "The uri.query is empty" },
                { "net.wf://repository/tests?xaml", "The uri.query 'xaml' is wrong" },
                { "net.wf://repository/tests?name=echo.xaml", "Missing 'xaml' value" },
                { "net.wf://folder/tests?xaml=echo.xaml", "The Authority 'folder'" },
                { "net.wf://repository/tests?xaml=nometadata.xaml", "Missing one or more arguments" },
            };
            foreach (var error in errors)
                Assert.Contains(error.Value, Assert.ThrowsAny<Exception>(() => Repository.Request(error.Key)).Message);
        }

        /// <summary>
        /// Attaches a user name token as a signed incoming supporting token, the form the channel
        /// reads credentials from.
        /// </summary>
        static Message WithUser(string username, string password)
        {
            var request = NewRequest("user");
            request.Properties.Security = new SecurityMessageProperty();
            request.Properties.Security.IncomingSupportingTokens.Add(new SupportingTokenSpecification(
                new UserNameSecurityToken(username, password), new ReadOnlyCollection<IAuthorizationPolicy>(new List<IAuthorizationPolicy>()), SecurityTokenAttachmentMode.Signed));
            return request;
        }

        [Fact]
        public void CredentialsFromTheMetadataAreRequired()
        {
            // The blob metadata pairs set the user name and password the workflow demands.
            Repository.Put("secured.xaml", Repository.Workflow(Repository.Echo), "_username", "bob", "_password", "secret");
            Assert.Equal("user", Repository.Request("net.wf://repository/tests?xaml=secured.xaml", WithUser("bob", "secret")).GetBody<string>());
            Assert.Throws<SecurityTokenException>(() => Repository.Request("net.wf://repository/tests?xaml=secured.xaml", WithUser("bob", "wrong")));
            // A request with no token at all is refused like a wrong password.
            Assert.Throws<SecurityTokenException>(() => Repository.Request("net.wf://repository/tests?xaml=secured.xaml"));

            // "*" for both user name and password lets any supplied user through.
            Repository.Put("anyone.xaml", Repository.Workflow(Repository.Echo), "_username", "*", "_password", "*");
            Assert.Equal("user", Repository.Request("net.wf://repository/tests?xaml=anyone.xaml", WithUser("eve", "x")).GetBody<string>());
        }
    }
}
