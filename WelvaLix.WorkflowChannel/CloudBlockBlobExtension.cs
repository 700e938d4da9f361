/*
 * Reads a block blob's full content into memory and returns it either as UTF-8 text or as a byte
 * array; each call downloads the blob again.
 */
using System.IO;
using System.Text;
using Microsoft.WindowsAzure.Storage.Blob;

namespace WelvaLix.WorkflowChannel
{
    internal static class CloudBlockBlobExtension
    {
        public static string DownloadText(this CloudBlockBlob blob)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (StreamReader reader = new StreamReader(memoryStream, Encoding.UTF8))
                {
                    blob.DownloadToStream(memoryStream);
                    // The download leaves the stream at its end, so without this rewind ReadToEnd
                    // would return an empty string.
                    memoryStream.Position = 0;
                    return reader.ReadToEnd();
                }
            }
        }
        public static byte[] DownloadByteArray(this CloudBlockBlob blob)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                blob.DownloadToStream(memoryStream);
                memoryStream.Position = 0;
                return memoryStream.ToArray();
            }
        }
    }
}
