using System;
using System.Configuration;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Microsoft.WindowsAzure.Storage;

namespace WelvaLix.Example
{
    [ServiceContract]
    public interface IEcho
    {
        [OperationContract(Action = "urn:echo", ReplyAction = "*")]
        Message Echo(Message request);
    }

    /// <summary>
    /// Does the WCF host's part: puts the echo workflow into blob storage, then sends each argument as a
    /// request through the net.wf endpoint of App.config and prints each reply's body.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var account = CloudStorageAccount.Parse(ConfigurationManager.AppSettings["Repository"]);
            var container = account.CreateCloudBlobClient().GetContainerReference("activities");
            container.CreateIfNotExists();
            container.GetBlockBlobReference("echo.xaml").UploadFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "echo.xaml"));

            var factory = new ChannelFactory<IEcho>("echo");
            var channel = factory.CreateChannel();
            foreach (var text in args)
            {
                var request = Message.CreateMessage(factory.Endpoint.Binding.MessageVersion, "urn:echo", text);
                Console.WriteLine(channel.Echo(request).GetBody<string>());
            }
            factory.Close();
        }
    }
}
