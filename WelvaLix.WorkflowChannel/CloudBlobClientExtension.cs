/*
 * Turns a blob address, which may be a full http(s) URL or a path, into a block-blob reference
 * under a client's base URI. GetBlockBlobReference resolves the address with AppendPathToUri and
 * attaches the client's credentials. AppendPathToUri does all the URL work and uses no client
 * state.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System;

namespace WelvaLix.WorkflowChannel
{
    internal static class CloudBlobClientExtension
    {

        public static CloudBlockBlob GetBlockBlobReference(this CloudBlobClient client, string blobAddress)
        {
            return new CloudBlockBlob(AppendPathToUri(client.BaseUri, blobAddress, client.DefaultDelimiter),client.Credentials);
        }

        public static Uri AppendPathToUri(Uri uri, string relativeOrAbsoluteUri, string sep)
        {
            Uri uriResult;
            // Check if we have a well urlencoded http based url
            if (Uri.TryCreate(relativeOrAbsoluteUri, UriKind.Absolute, out uriResult)
                && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps))
            {
                // Check if the base passed is correct
                if (uri.IsBaseOf(uriResult))
                {
                    return uriResult;
                }
                else
                {
                    return new Uri(uri, uriResult.AbsolutePath);
                }
            }
            else // We have partial http base + path or only relative file
            {
                UriBuilder result = new UriBuilder(uri);
                string path = null;

                // The separator is added only when the base path lacks it. For example, base path
                // "/" with "wf/main.xaml" gives "/wf/main.xaml", never "//wf/main.xaml".
                if (result.Path.EndsWith(sep))
                {
                    path = relativeOrAbsoluteUri;
                }
                else
                {
                    path = sep + relativeOrAbsoluteUri;
                }

                result.Path += Uri.EscapeUriString(path);
                return result.Uri;
            }
        }
    }
}
