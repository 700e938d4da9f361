/*
 * Test helpers shared by every test class: a client contract for the echo endpoint, the Repository
 * class that writes workflows to the local storage emulator and opens net.wf channels to them, and
 * a Listener that serves one HTTP exchange. Tests put a workflow with Repository.Put, usually
 * wrapped by Repository.Workflow, then send a message with Repository.Request, which builds and
 * opens a new factory and channel for each call.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using WelvaLix.WorkflowChannel;

namespace WelvaLix.Tests
{
    [ServiceContract]
    public interface IEcho
    {
        /// <summary>
        /// ReplyAction "*" keeps WCF from imposing a reply action, so the reply keeps whatever
        /// action the service gives it.
        /// </summary>
        [OperationContract(Action = "urn:echo", ReplyAction = "*")]
        Message Echo(Message request);
    }

    /// <summary>
    /// Azurite's "tests" container, the workflows that the tests run, and net.wf channels to them.
    /// </summary>
    static class Repository
    {
        /// <summary>
        /// Copies the incoming message into the outgoing one, so the reply body equals the request
        /// body.
        /// </summary>
        public const string Echo = "<Assign x:TypeArguments=\"s:Message\" To=\"[_outMessage]\" Value=\"[_inMessage]\" />";
        /// <summary>
        /// The three arguments the channel passes to every workflow: request, reply and the blob
        /// metadata.
        /// </summary>
        public const string Members = "<x:Property Name=\"_inMessage\" Type=\"InArgument(s:Message)\" />"
            + "<x:Property Name=\"_outMessage\" Type=\"OutArgument(s:Message)\" />"
            + "<x:Property Name=\"_metadata\" Type=\"InArgument(sc:NameValueCollection)\" />";
        /// <summary>
        /// Targets the local storage emulator at its well-known development account.
        /// </summary>
        static readonly CloudBlobClient client = CloudStorageAccount.Parse("UseDevelopmentStorage=true").CreateCloudBlobClient();

        static Repository()
        {
            // Creates the container and echo.xaml once per test run, before any test uses them.
            client.GetContainerReference("tests").CreateIfNotExists(BlobContainerPublicAccessType.Blob);
            Put("echo.xaml", Workflow(Echo));
        }

        /// <summary>
        /// metadata is read as name/value pairs, so ("_username", "bob") sets _username to "bob";
        /// it is only set on the local reference and is stored when the blob is uploaded.
        /// </summary>
        public static CloudBlockBlob Blob(string name, string container = "tests", params string[] metadata)
        {
            var reference = client.GetContainerReference(container);
            reference.CreateIfNotExists();
            var blob = reference.GetBlockBlobReference(name);
            for (int i = 0; i < metadata.Length; i += 2)
                blob.Metadata[metadata[i]] = metadata[i + 1];
            return blob;
        }

        public static void Put(string name, string text, params string[] metadata)
        {
            Blob(name, "tests", metadata).UploadText(text);
        }

        /// <summary>
        /// Wraps the body and members in an Activity root whose prefixes s, sc, h and w let members
        /// and bodies name message, collection, HTTP and WelvaLix types.
        /// </summary>
        public static string Workflow(string body, string members = Members)
        {
            return "<Activity x:Class=\"Test\" xmlns=\"http://schemas.microsoft.com/netfx/2009/xaml/activities\""
                + " xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\""
                + " xmlns:s=\"clr-namespace:System.ServiceModel.Channels;assembly=System.ServiceModel\""
                + " xmlns:sc=\"clr-namespace:System.Collections.Specialized;assembly=System\""
                + " xmlns:h=\"clr-namespace:System.Net.Http;assembly=System.Net.Http\""
                + " xmlns:w=\"clr-namespace:WelvaLix.ActivityLibrary;assembly=WelvaLix\">"
                + "<x:Members>" + members + "</x:Members>" + body + "</Activity>";
        }

        /// <summary>
        /// Every factory reads the repository connection from the setting "Repository"; extra
        /// parameters, such as a tracking participant, go into the binding parameters.
        /// </summary>
        public static ChannelFactoryBase<TChannel> Factory<TChannel>(WorkflowTransportBindingElement element = null, params object[] parameters)
        {
            element = element ?? new WorkflowTransportBindingElement();
            element.RepositorySettingName = "Repository";
            var collection = new BindingParameterCollection();
            foreach (var parameter in parameters)
                collection.Add(parameter);
            var factory = (ChannelFactoryBase<TChannel>)new CustomBinding(element).BuildChannelFactory<TChannel>(collection);
            factory.Open();
            return factory;
        }

        /// <summary>
        /// A new factory and channel per call, so a binding element or parameter given here affects
        /// only this request.
        /// </summary>
        public static Message Request(string address, Message request = null, WorkflowTransportBindingElement element = null, params object[] parameters)
        {
            var channel = Factory<IRequestChannel>(element, parameters).CreateChannel(new EndpointAddress(address));
            channel.Open();
            return channel.Request(request ?? Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "urn:test", "hi"));
        }
    }

    /// <summary>
    /// One HTTP exchange on 127.0.0.1: keeps what was asked and answers with the given status and body.
    /// </summary>
    sealed class Listener : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public Listener(int status = 200, byte[] body = null)
        {
            // Binding a TcpListener to port 0 lets the system pick a free port, which is released
            // and handed to HttpListener.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            listener.Prefixes.Add(Address);
            listener.Start();
            // Serves exactly one request: records it, answers with the status and optional body,
            // then completes with (method and path with query, headers, body text).
            Received = Task.Run(() =>
            {
                var context = listener.GetContext();
                var request = context.Request;
                var text = new StreamReader(request.InputStream).ReadToEnd();
                context.Response.StatusCode = status;
                if (body != null)
                    context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                return Tuple.Create(request.HttpMethod + " " + request.Url.PathAndQuery, request.Headers, text);
            });
        }

        public string Address { get; private set; }

        public Task<Tuple<string, System.Collections.Specialized.NameValueCollection, string>> Received { get; private set; }

        /// <summary>
        /// Closing the HttpListener frees the port and prefix for later listeners.
        /// </summary>
        public void Dispose()
        {
            listener.Close();
        }
    }
}
