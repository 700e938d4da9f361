/*
 * Tests how the repository resolves what a net.wf address points to: pointer blobs that name
 * another blob, the place a pointer's metadata is read from, and the error messages for missing
 * blobs and signed queries. Pointers are text/plain blobs holding a "~/container/blob" path,
 * written by PutPointer, and each case is checked through Repository.Request or WfHelper.
 */
using System;
using System.IdentityModel.Tokens;
using System.ServiceModel.Channels;
using WelvaLix.WorkflowChannel;
using Xunit;

namespace WelvaLix.Tests
{
    public class RepositoryTests
    {
        /// <summary>
        /// The text/plain content type marks the blob as a pointer whose text is the path of the
        /// workflow to load.
        /// </summary>
        static void PutPointer(string name, string target, params string[] metadata)
        {
            var pointer = Repository.Blob(name, "tests", metadata);
            pointer.Properties.ContentType = "text/plain";
            pointer.UploadText(target);
        }

        [Fact]
        public void PointerBlobLoadsItsTarget()
        {
            // The request names pointer.xaml, but the echo workflow it points to is what runs.
            PutPointer("pointer.xaml", "~/tests/echo.xaml");
            Assert.Equal("hi", Repository.Request("net.wf://repository/tests?xaml=pointer.xaml").GetBody<string>());
        }

        [Fact]
        public void MetadataComesFromWhereThePointerSays()
        {
            // Each place holds credentials that the pointer itself lacks, so a request without them is refused.
            Repository.Put("secured-target.xaml", Repository.Workflow(Repository.Echo), "_username", "bob", "_password", "secret");
            Repository.Put("meta.blob", "", "_username", "bob", "_password", "secret");
            // "remote" takes the metadata from the target blob, which here demands credentials.
            PutPointer("remote.xaml", "~/tests/secured-target.xaml", "_metadataLocation", "remote");
            // A "~/" path takes the metadata from that blob instead.
            PutPointer("located.xaml", "~/tests/echo.xaml", "_metadataLocation", "~/tests/meta.blob");
            // "user" takes the metadata from the blob whose address is in the request's "settings"
            // query value.
            PutPointer("user.xaml", "~/tests/echo.xaml", "_metadataLocation", "user");

            Assert.Throws<SecurityTokenException>(() => Repository.Request("net.wf://repository/tests?xaml=remote.xaml"));
            Assert.Throws<SecurityTokenException>(() => Repository.Request("net.wf://repository/tests?xaml=located.xaml"));
            Assert.Throws<SecurityTokenException>(() => Repository.Request(
                "net.wf://repository/tests?xaml=user.xaml&settings=" + Repository.Blob("meta.blob").Uri));
        }

        [Fact]
        public void MissingBlobsAndIncompleteSignedQueriesFail()
        {
            // The message names the workflow and the storage it was sought in.
            Assert.Contains("GetResource 'missing.xaml' from storage",
                Assert.ThrowsAny<Exception>(() => Repository.Request("net.wf://repository/tests?xaml=missing.xaml")).Message);
            // A connection string with a shared access signature: the error names the storage without the signature.
            var request = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "urn:test", "hi");
            request.Headers.To = new Uri("net.wf://repository/tests?xaml=missing.xaml");
            var message = Assert.ThrowsAny<Exception>(() => WfHelper.CreateWorkflowApplication(request,
                "BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;SharedAccessSignature=sv=2018-03-28&sr=c&sp=r&sig=c2VjcmV0", null)).Message;
            // The storage is named by its blob endpoint plus the container, with the shared access
            // signature dropped.
            Assert.Contains("GetResource 'missing.xaml' from storage 'BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1/tests'", message);
            Assert.DoesNotContain("sig=", message);
            // A signed query with only sig and sr is refused for its missing parameters before any
            // workflow runs.
            Assert.Contains("Missing some parameters",
                Assert.ThrowsAny<Exception>(() => Repository.Request("net.wf://repository/tests?xaml=echo.xaml&sig=abc&sr=b")).Message);
        }
    }
}
