/*
 * Tests how the workflow channel loads an assembly that a workflow's XAML names but that cannot be
 * found by normal probing. Compile builds that assembly, UseAssembly uploads a workflow with an
 * argument of its type, and each test supplies the bytes through blob storage, an HTTP address or
 * not at all, then checks the request succeeds and the assembly appears in the AppDomain cache.
 * The test that turns fetching off runs in a separate AppDomain and passes its result back through
 * AppDomain data.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel.Channels;
using Microsoft.CSharp;
using WelvaLix.WorkflowChannel;
using Xunit;

namespace WelvaLix.Tests
{
    public class AssemblyTests
    {
        // An assembly outside the probing path, and a workflow whose argument has a type from it.
        static byte[] Compile(string name)
        {
            // A fresh GUID-named folder keeps each build apart and outside the test's probing
            // path.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var parameters = new CompilerParameters { OutputAssembly = Path.Combine(folder, name + ".dll") };
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, "namespace Extra { public class Thing { } }");
            // Fails the test on any compiler error before bytes are read.
            Assert.Empty(result.Errors);
            return File.ReadAllBytes(parameters.OutputAssembly);
        }

        /// <summary>
        /// The workflow is the echo workflow plus an argument "thing" typed Extra.Thing from the
        /// named assembly, so loading the XAML needs that assembly; the return value is the net.wf
        /// address of the upload.
        /// </summary>
        static string UseAssembly(string name)
        {
            var workflow = Repository.Workflow(Repository.Echo, Repository.Members
                + "<x:Property Name=\"thing\" Type=\"InArgument(e:Thing)\" xmlns:e=\"clr-namespace:Extra;assembly=" + name + "\" />");
            Repository.Put(name + ".xaml", workflow);
            return "net.wf://repository/tests?xaml=" + name + ".xaml";
        }

        /// <summary>
        /// Reads the AppDomain data slot where the channel keeps the assemblies it has loaded,
        /// keyed by assembly name.
        /// </summary>
        static Dictionary<string, System.Reflection.Assembly> Cache
        {
            get { return (Dictionary<string, System.Reflection.Assembly>)AppDomain.CurrentDomain.GetData("WelvaLix.VirtualBridges.Storage.CacheAssemblies"); }
        }

        [Fact]
        public void AssemblyIsFetchedFromTheAssembliesContainer()
        {
            var bytes = Compile("ExtraFromBlob");
            // The blob is named exactly after the assembly in the "assemblies" container, which is
            // where the default binding element looks.
            Repository.Blob("ExtraFromBlob", "assemblies").UploadFromByteArray(bytes, 0, bytes.Length);
            Assert.Equal("hi", Repository.Request(UseAssembly("ExtraFromBlob")).GetBody<string>());
            Assert.True(Cache.ContainsKey("ExtraFromBlob"));
        }

        [Fact]
        public void AssemblyIsFetchedFromAnHttpAddress()
        {
            using (var listener = new Listener(200, Compile("ExtraFromHttp")))
            {
                // The "*" in the address is replaced by the assembly name, as the recorded "GET
                // /lib?asm=ExtraFromHttp" shows.
                var element = new WorkflowTransportBindingElement { ContainerNameForAssemblies = listener.Address + "lib?asm=*" };
                Assert.Equal("hi", Repository.Request(UseAssembly("ExtraFromHttp"), null, element).GetBody<string>());
                Assert.Equal("GET /lib?asm=ExtraFromHttp", listener.Received.Result.Item1);
                Assert.True(Cache.ContainsKey("ExtraFromHttp"));
            }
            // A closed factory no longer resolves assemblies.
            using (var listener = new Listener(200, Compile("ExtraAfterClose")))
            {
                Repository.Factory<IRequestChannel>(new WorkflowTransportBindingElement { ContainerNameForAssemblies = listener.Address + "lib?asm=*" }).Close();
                // Assembly.Load reports an assembly it cannot find with a FileNotFoundException,
                // which derives from IOException.
                Assert.ThrowsAny<IOException>(() => System.Reflection.Assembly.Load("ExtraAfterClose"));
            }
        }

        [Fact]
        public void QuestionMarkTurnsTheFetchOff()
        {
            var bytes = Compile("ExtraTurnedOff");
            Repository.Blob("ExtraTurnedOff", "assemblies").UploadFromByteArray(bytes, 0, bytes.Length);
            // Every open factory keeps its resolve handler in its AppDomain, so this one runs alone in a new one.
            var domain = AppDomain.CreateDomain("off", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack needs a static method with no arguments, so the result comes back as
                // a string in the domain's data slot "error".
                domain.DoCallBack(RequestWithFetchOff);
                // The message names the assembly that could not be resolved with fetching off;
                // "none" would mean the request succeeded.
                Assert.Contains("ExtraTurnedOff", (string)domain.GetData("error"));
            }
            finally
            {
                // Unloading drops the factory and its resolve handler along with the domain.
                AppDomain.Unload(domain);
            }
        }

        static void RequestWithFetchOff()
        {
            try
            {
                // A ContainerNameForAssemblies of "?" turns the fetch off, so the uploaded blob
                // must not be used.
                Repository.Request(UseAssembly("ExtraTurnedOff"), null, new WorkflowTransportBindingElement { ContainerNameForAssemblies = "?" });
                AppDomain.CurrentDomain.SetData("error", "none");
            }
            catch (Exception ex)
            {
                AppDomain.CurrentDomain.SetData("error", ex.Message);
            }
        }
    }
}
